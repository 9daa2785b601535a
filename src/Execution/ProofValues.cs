/*
 * Supplies placeholder values for a payin proof submission. Its account credentials come straight
 * from the caller rather than from a method or band, and it resolves only catalog entries marked
 * for proofs.
 */
namespace SYRENO.Providers.Universal.Execution;

using System;
using System.Collections.Generic;
using SYRENO.Providers.Universal.Expressions;
using SYRENO.Providers.Universal.Runtime;
using SYRENO.ShardController.ProviderAdapter.PayinProofSubmitter;

internal sealed class ProofValues : CallValues
{
    public ProofValues(
        ProviderPlan provider,
        PayinProofSubmitRequest request,
        IReadOnlyDictionary<string, string> account,
        DateTimeOffset now,
        IEntropy entropy)
        : base(provider, request.AttemptId, account, now, entropy)
    {
        Request = request;
    }

    public PayinProofSubmitRequest Request { get; }

    public override bool TryGet(Placeholder placeholder, out string value)
    {
        return PlaceholderCatalog.TryResolve(this, placeholder, static entry => entry.Proof, out value);
    }
}
