namespace CymeNia.Books;

using System.Linq;
using CymeNia.Api;

/// <summary>
/// The books of one shop, kept in step with the service: a single <see cref="ShopBooks"/> that the
/// client fills from the service, and saves that the service arbitrates. Access is serialised,
/// the books are loaded once and pulled again after every save.
/// </summary>
public sealed class Cloud(PharmClient client, ShopBooks books, string installId)
{
    public PharmClient Client { get; } = client;
    public ShopBooks Books { get; } = books;
    /// <summary>This install's identifier, sent with every save.</summary>
    public string InstallId { get; } = installId;
    public bool Online { get; private set; } = true;
    public DateTime? LastHeard { get; private set; }

    /// <summary>
    /// Raised when the books were loaded, changed by a refresh or reloaded around a save.
    /// </summary>
    public event Action? Changed;

    /// <summary>Pull the shop until this machine is level with it. Enough once at start-up.</summary>
    public async Task LoadAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Waits its turn behind any refresh or save, so a save can never land on half-cleared
        // books.
        await _gate.WaitAsync(ct);
        try { Books.Clear(); await PullAsync(progress, ct); }
        finally { _gate.Release(); }
        // Raised after the gate is released, so handlers can start a refresh or save without
        // deadlocking.
        Changed?.Invoke();
    }

    /// <summary>
    /// Quietly check for changes made elsewhere — another till, another machine. Returns whether
    /// the books changed, so the caller repaints only then. Stands down while a user action is in
    /// flight rather than queueing behind it.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this give up at once if the gate is held, instead of queueing
        // behind a save.
        if (!await _gate.WaitAsync(0, ct)) return false;
        var before = Books.Version;
        var wasOnline = Online;
        try { await PullAsync(null, ct); }
        catch (ApiException ex) when (ex.Offline) { Online = false; }
        catch (ApiException) { }
        finally { _gate.Release(); }
        // A change from online to offline is also reported, so the screen can show the status.
        var changed = Books.Version != before || Online != wasOnline;
        if (changed) Changed?.Invoke();
        return changed;
    }

    /// <summary>Send one whole save. The numbers the service stamped are returned.</summary>
    public async Task<IReadOnlyDictionary<string, string>> SaveAsync(Change change, CancellationToken ct = default)
    {
        // An empty save returns no numbers and never contacts the service.
        if (change.IsEmpty) return new Dictionary<string, string>();
        await _gate.WaitAsync(ct);
        try
        {
            // A fresh change id is taken for every send, including a repeat of the same Change
            // after a failure.
            var changeId = Local.Current.NextChangeId();
            PushResult result;
            try
            {
                result = await Client.PushAsync(InstallId, changeId, change.Payload(), ct);
                Online = true;
                LastHeard = DateTime.Now;
            }
            catch (ApiException ex) when (ex.Offline)
            {
                Online = false;
                // Offline means the outcome is unknown; the books are left as they are and the
                // caller sees the error.
                throw;
            }
            catch (ApiException)
            {
                // Rejected: the save was refused as a whole, so bring the screen back in line first.
                try { await PullAsync(null, ct); } catch (ApiException) { }
                Changed?.Invoke();
                throw;
            }
            // Pulling after a save brings in the numbers the service stamped and any rows saved by
            // other tills.
            try { await PullAsync(null, ct); }
            catch (ApiException) { } // our save stands; the next refresh catches up
            Changed?.Invoke();
            return result.Numbers ?? new Dictionary<string, string>();
        }
        finally { _gate.Release(); }
    }

    private async Task PullAsync(IProgress<string>? progress, CancellationToken ct)
    {
        var since = Books.Version;
        // Caps the loop at 10,000 pages of 2000 rows, so a service that always reports More cannot
        // spin this forever.
        for (var guard = 0; guard < 10_000; guard++)
        {
            PullResult page;
            try
            {
                page = await Client.PullAsync(since, 2000, ct);
                Online = true;
                LastHeard = DateTime.Now;
            }
            catch (ApiException ex) when (ex.Offline) { Online = false; throw; }

            // A different epoch means the server's history was rebuilt from scratch; only a full pull can follow it.
            if (Books.Epoch != 0 && page.Epoch != Books.Epoch && since != 0)
            {
                Books.Clear();
                Books.Epoch = page.Epoch;
                since = 0;
                // Restarts from version 0 in the same loop, and the guard counts this pass too.
                continue;
            }
            Books.Epoch = page.Epoch;
            foreach (var row in page.Rows) Books.Apply(row);
            since = page.Version;
            // Version is updated after each page, so a failure part-way resumes from the last page
            // applied.
            Books.Version = since;
            progress?.Report($"{Books.Invoices.Count} bills, {Books.Items.Count} medicines...");
            if (!page.More) break;
        }
    }

    private readonly SemaphoreSlim _gate = new(1, 1);
}
