using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure.Desktop;

/// <summary>
/// Revalidation is shown before it is applied: the review computes the candidate manifest, and
/// the confirmation saves it only while the stored manifest and the files still give the same one.
/// </summary>
public sealed class NativeRevalidation(ProbeStore store, Func<ProbeManifest, CancellationToken, ProbeManifest> candidate,
    Func<ProbeManifest, CancellationToken, Task> requireStopped)
{
    public async Task<NativeUpdateReview> ReviewAsync(Guid id, CancellationToken token)
    {
        var previous = store.Load(id);
        var next = candidate(previous, token);
        await requireStopped(next, token);
        return new(previous, next);
    }

    public async Task ConfirmAsync(NativeUpdateReview review, CancellationToken token)
    {
        if (store.Load(review.Previous.Id) != review.Previous || candidate(review.Previous, token) != review.Candidate)
            throw new ProbeException("revalidation_stale");
        await requireStopped(review.Candidate, token);
        store.Save(review.Candidate);
    }
}
