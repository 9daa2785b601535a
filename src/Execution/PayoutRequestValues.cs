/*
 * Supplies placeholder values for a payout create call from the payout request, resolving only
 * catalog entries marked for payouts. Recipient name, phone and bank are shaped by a modifier.
 * AsksProviderBank lets a caller check beforehand whether any template needs the bank mapped to a
 * provider id. The email is generated once per instance and then reused.
 */
namespace SYRENO.Providers.Universal.Execution;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.Models;
using SYRENO.ShardController.ProviderAdapter.Models.ClientInfo;

internal sealed class PayoutRequestValues : CreateValues
{
    private readonly IEntropy _entropy;

    private string? _email;

    public PayoutRequestValues(
        ProviderPlan provider,
        MethodPlan method,
        PayoutExecuteRequest request,
        decimal major,
        string providerMethod,
        DateTimeOffset now,
        IEntropy entropy)
        : base(provider, method, request.AttemptId, major, providerMethod, now, entropy)
    {
        Request = request;
        _entropy = entropy;
    }

    public PayoutExecuteRequest Request { get; }

    public override string CallbackUrl => Request.CallbackUrl.Value;

    public override ClientInfoDto Client => Request.ClientInfo;

    /// <summary>
    /// The stored time is relabelled as UTC without conversion, so the resulting offset is zero.
    /// </summary>
    public DateTimeOffset ExpiresAt => new(DateTime.SpecifyKind(Request.ExpiresAtUtc.Value, DateTimeKind.Utc));

    public override ClientPools? Pools => null;

    public override bool TryGet(Placeholder placeholder, out string value)
    {
        return PlaceholderCatalog.TryResolve(this, placeholder, static entry => entry.Payout, out value);
    }

    public static bool AsksProviderBank(RequestPlan request)
    {
        // The path is checked first, then the header, query and body templates.
        return Placeholders(request).Any(placeholder => placeholder.Name == "recipient.bank" && placeholder.Modifier == "provider");
    }

    private static IEnumerable<Placeholder> Placeholders(RequestPlan request)
    {
        foreach (var placeholder in request.Path.Placeholders)
        {
            yield return placeholder;
        }

        foreach (var field in request.Headers.Values.Concat(request.Query.Values).Concat(request.Body.Values))
        {
            foreach (var placeholder in field.Template.Placeholders)
            {
                yield return placeholder;
            }
        }
    }

    public string RecipientName(string modifier)
    {
        var whole = Request.Recipient.RecipientName?.Trim() ?? string.Empty;
        if (whole.Length == 0)
        {
            return string.Empty;
        }

        // The name is split at the first space only, so "Ana Maria Lopez" gives first "Ana" and
        // rest "Maria Lopez". With no space both parts are the whole name, so "last" of "Ana" is
        // "Ana". Any other modifier formats the whole name through ValueFormats.Text.
        var space = whole.IndexOf(' ');
        var first = space < 0 ? whole : whole[..space];
        var rest = space < 0 ? whole : whole[(space + 1)..].Trim();

        return modifier switch
        {
            "first" => first,
            "last" => rest.Length == 0 ? first : rest,
            _ => ValueFormats.Text(whole, modifier),
        };
    }

    public string RecipientPhone(string modifier)
    {
        if (Request.Recipient.Phone is not { } phone)
        {
            // When the request has no phone, the value comes from SyntheticFields.SpacedStandIn
            // with the method country and the call's Nonce.
            return SyntheticFields.SpacedStandIn(modifier, Method.Country, Nonce);
        }

        return ClientFields.Phone(phone, modifier, Method.Country);
    }

    public string RecipientBank(string modifier)
    {
        var code = Request.Recipient.BankCode.Value;
        // With modifier "provider", the bank code is mapped through the provider's issuer table,
        // and an unmapped code gives an empty string. Any other modifier formats the raw code.
        return modifier == "provider" ? Provider.Issuers.FindProviderId(code) ?? string.Empty : ValueFormats.Text(code, modifier);
    }

    public string Email()
    {
        if (_email is not null)
        {
            return _email;
        }

        var number = _entropy.Next(1_000_000_000, int.MaxValue).ToString(CultureInfo.InvariantCulture);
        _email = "p" + number + "@mail.com";

        return _email;
    }
}
