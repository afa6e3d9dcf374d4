/*
 * Stores upload progress rows through EF Core and enforces the state rules the uploader relies on.
 * Most changes are ExecuteUpdate or ExecuteDelete statements that run directly in the database.
 * The one insert detaches its entity afterwards. Aborted is sticky: StartUpload and UpdateUpload
 * leave Aborted rows alone, and AbortUpload leaves Completed rows alone. FailInterruptedUploads
 * turns every Uploading row into Failed.
 */
using Microsoft.EntityFrameworkCore;
using Evvovik.LoggingForwarderService.DTO;
using Evvovik.LoggingForwarderService.Sql;

namespace Evvovik.LoggingForwarderService;

public interface ILoggingForwarderServiceRepository
{
    IUploadProgress TryGetUploadProgress(Guid id);
    IUploadProgress AbortUpload(Guid id);
    void DeleteProgress(Guid id);
    bool StartUpload(Guid id, long bytesTotal);
    void UpdateUpload(Guid id, UploadState state, long bytesUploaded);
    bool IsUploadAborted(Guid id);
    void FailInterruptedUploads();
}

// Reads bypass the change tracker, so a long-lived context never reads stale rows.
public class LoggingForwarderServiceRepository : ILoggingForwarderServiceRepository
{
    private readonly ILoggingForwarderServiceDatabaseContext _context;

    public LoggingForwarderServiceRepository(ILoggingForwarderServiceDatabaseContext context)
    {
        _context = context;
    }

    public IUploadProgress TryGetUploadProgress(Guid id) => _context.UploadProgresses.AsNoTracking().FirstOrDefault(progress => progress.Id == id);

    public IUploadProgress AbortUpload(Guid id)
    {
        // Example: a Failed or Uploading row becomes Aborted, while a Completed row is left as it
        // is. The returned snapshot shows which happened, or is null when no row exists.
        _context.UploadProgresses.Where(progress => progress.Id == id && progress.State != UploadState.Completed)
            .ExecuteUpdate(setters => setters.SetProperty(progress => progress.State, UploadState.Aborted));
        return TryGetUploadProgress(id);
    }

    public void DeleteProgress(Guid id) => _context.UploadProgresses.Where(progress => progress.Id == id).ExecuteDelete();

    public bool StartUpload(Guid id, long bytesTotal)
    {
        if (TryGetUploadProgress(id) == null)
        {
            var progress = new UploadProgress { Id = id, State = UploadState.Uploading, BytesTotal = bytesTotal };
            _context.UploadProgresses.Add(progress);
            _context.SaveChanges();
            // Detached so the context keeps no tracked copy of a row that later ExecuteUpdate
            // calls change behind its back.
            _context.UploadProgresses.Entry(progress).State = EntityState.Detached;
            return true;
        }

        // An existing row restarts with bytes reset to 0 and the new total. Example: a Failed row
        // at 400 of 1000 bytes becomes Uploading at 0. Only an Aborted row matches nothing, so 0
        // rows update and the result is false.
        return _context.UploadProgresses
            .Where(progress => progress.Id == id && progress.State != UploadState.Aborted)
            .ExecuteUpdate(setters => setters.SetProperty(progress => progress.State, UploadState.Uploading)
                .SetProperty(progress => progress.BytesUploaded, 0)
                .SetProperty(progress => progress.BytesTotal, bytesTotal)) > 0;
    }

    /// <summary>
    /// The byte count is written for every state, so a Failed row keeps the last reported value.
    /// </summary>
    public void UpdateUpload(Guid id, UploadState state, long bytesUploaded) =>
        _context.UploadProgresses.Where(progress => progress.Id == id && progress.State != UploadState.Aborted)
            .ExecuteUpdate(setters => setters.SetProperty(progress => progress.State, state).SetProperty(progress => progress.BytesUploaded, bytesUploaded));

    /// <summary>
    /// Any translates to an existence query in the database, so an abort written by another caller
    /// is seen on the next progress report.
    /// </summary>
    public bool IsUploadAborted(Guid id) => _context.UploadProgresses.Any(progress => progress.Id == id && progress.State == UploadState.Aborted);

    /// <summary>
    /// Called through the upload manager's OnAppStart. Rows still Uploading then belong to an
    /// earlier run and are marked Failed.
    /// </summary>
    public void FailInterruptedUploads() =>
        _context.UploadProgresses.Where(progress => progress.State == UploadState.Uploading)
            .ExecuteUpdate(setters => setters.SetProperty(progress => progress.State, UploadState.Failed));
}
