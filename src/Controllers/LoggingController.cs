/*
 * Accepts log payloads over HTTP and hands them to a forwarding manager, and also exposes
 * endpoints for the log policy and for upload progress. Log and LogAndSend follow the same path.
 * They refuse requests during shutdown or with an empty body, then read an API key from a header
 * or the query string. Next, GetPayload buffers the body in memory or in a spool file. Finally,
 * they wrap the payload in a LogEntry for the manager. Spool files go in a per-storage directory
 * that the constructor creates and OnAppStart deletes.
 */
namespace Evvovik.LoggingForwarderService.Controllers
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using DTO;
	using Lifecycle;
	using Microsoft.AspNetCore.Http;
	using Microsoft.AspNetCore.Mvc;
	using Microsoft.Extensions.Logging;
	using Policy;
	using Evvovik.IO;
	using Thinktecture.IO;

	[Route("api/v2/[controller]")]
	public class LoggingController : Controller
	{
		private readonly ILogger _logger;
		private readonly ILoggingForwarderManager _loggingForwarderManager;
		private readonly ILoggingForwarderServiceRepository _loggingForwarderServiceRepository;
		private readonly ILogPolicyFactory _logPolicyFactory;
		private readonly IFileSystem _fileSystem;
		private readonly ILfsLifecycle _lifecycle;
		private readonly IDirectory _directory;
		/// <summary>
		/// Spool directory for large or unsized request bodies, under the configured storage path.
		/// </summary>
		private readonly string _fileSystemPayloadDir;

		public LoggingController(ILogger logger, ILoggingForwarderManager loggingForwarderManager, ILoggingForwarderServiceRepository loggingForwarderServiceRepository, PackageStorageConfiguration storageConfig, ILogPolicyFactory logPolicyFactory, IFileSystem fileSystem, ILfsLifecycle lifecycle, IDirectory directory)
		{
			if (logger == null)
				throw new ArgumentNullException("logger");
			if (loggingForwarderManager == null)
				throw new ArgumentNullException("loggingForwarderManager");
			if (loggingForwarderServiceRepository == null)
				throw new ArgumentNullException("loggingForwarderServiceRepository");
			if (storageConfig == null)
				throw new ArgumentNullException("storageConfig");
			if (logPolicyFactory == null)
				throw new ArgumentNullException("logPolicyFactory");
			if (fileSystem == null)
				throw new ArgumentNullException("fileSystem");
			if (lifecycle == null)
				throw new ArgumentNullException("lifecycle");
			if (directory == null)
				throw new ArgumentNullException("directory");

			_logger = logger;
			_loggingForwarderManager = loggingForwarderManager;
			_loggingForwarderServiceRepository = loggingForwarderServiceRepository;
			_logPolicyFactory = logPolicyFactory;
			_fileSystem = fileSystem;
			_lifecycle = lifecycle;
			_directory = directory;
			_fileSystemPayloadDir = Path.Combine(storageConfig.DirPath, "LoggingController_payload");

			// Creating the directory here gives GetPayload's OpenWrite an existing parent folder.
			if (!_directory.Exists(_fileSystemPayloadDir))
				_directory.CreateDirectory(_fileSystemPayloadDir);
		}

		/// <summary>
		/// Recursively deletes the whole spool directory, including files left from earlier runs;
		/// the next constructed controller recreates it.
		/// </summary>
		public void OnAppStart()
		{
			if (_directory.Exists(_fileSystemPayloadDir))
				_directory.Delete(_fileSystemPayloadDir, recursive: true);
		}

		[HttpPost("Log")]
		public async Task<IActionResult> Log()
		{
			if (_lifecycle.CancellationToken.IsCancellationRequested)
				return StatusCode(503, "LFS is shutting down.");

			// Only an explicit zero length is refused; a missing Content-Length (null) passes and
			// is spooled to disk by GetPayload.
			if (Request.ContentLength == 0)
				return BadRequest("No payload found.");

			string apiKey = GetApiKey(Request.Headers, Request.Query);

			if (String.IsNullOrWhiteSpace(apiKey))
				return BadRequest($"HTTP header or query string parameter {LoggingForwarderConstants.ApiKeyHttpHeader} not found.");

			// This await sits outside the try, so a cancelled or failed read surfaces to the
			// framework instead of the 500 handler below.
			IPayload payload = await GetPayload(Request.ContentType, Request.Body, Request.ContentLength, _lifecycle.CancellationToken);

			try
			{
				var logEntry = new LogEntry(payload, Request.Headers?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList()));
				var result = _loggingForwarderManager.Log(apiKey, logEntry);

				// A non-OK result disposes the entry here; an OK result leaves the entry
				// undisposed after it is handed to the manager.
				if (result.StatusCode != System.Net.HttpStatusCode.OK)
					logEntry.Dispose();

				return StatusCode((int)result.StatusCode, result.Message);
			}
			catch (Exception e)
			{
				// The catch disposes the payload itself, because the LogEntry may never have been
				// built if its constructor threw.
				payload.Dispose();
				Guid id = Guid.NewGuid();
				// The same GUID goes into the log and the response, so a client's error can be
				// matched to the logged exception.
				_logger.LogError(0, e, "Error during logging. Log id: {id}", id.ToString("D"));
				return StatusCode(500, "Error during logging. Log id = " + id.ToString("D"));
			}
		}

		[HttpPost("LogAndSend")]
		public async Task<IActionResult> LogAndSend()
		{
			if (_lifecycle.CancellationToken.IsCancellationRequested)
				return StatusCode(503, "LFS is shutting down.");

			if (Request.ContentLength == 0)
				return BadRequest("No payload found.");

			string apiKey = GetApiKey(Request.Headers, Request.Query);

			if (String.IsNullOrWhiteSpace(apiKey))
				return BadRequest($"HTTP header or query string parameter {LoggingForwarderConstants.ApiKeyHttpHeader} not found.");

			IPayload payload = await GetPayload(Request.ContentType, Request.Body, Request.ContentLength, _lifecycle.CancellationToken);

			try
			{
				var logEntry = new LogEntry(payload, Request.Headers?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList()));
				var result = _loggingForwarderManager.LogAndSend(apiKey, logEntry);

				// Both the overall result and the filter result must succeed before the package id
				// is returned.
				if (result.Success && result.FilterResult.Successful)
					return new JsonResult(result.PackageId);

				logEntry.Dispose();
				return StatusCode((int)result.FilterResult.StatusCode, result.FilterResult.Message);
			}
			catch (Exception e)
			{
				payload.Dispose();
				Guid id = Guid.NewGuid();
				_logger.LogError(0, e, "Error during logging. Log id: {id}", id.ToString("D"));
				return StatusCode(500, "Error during logging. Log id = " + id.ToString("D"));
			}
		}

		[HttpGet("Probe")]
		public IActionResult Probe()
		{
			return Ok();
		}

		[HttpGet("GetLogPolicy")]
		[Produces(typeof(string))]
		public IActionResult GetLogPolicy()
		{
			return new JsonResult(_loggingForwarderManager.LogPolicy);
		}

		[HttpGet("UploadProgress")]
		public IActionResult UploadProgress(Guid id)
		{
			// An unknown id yields null from the repository, which becomes a 404.
			IUploadProgress progress = _loggingForwarderServiceRepository.TryGetUploadProgress(id);

			if (progress == null)
				return NotFound();

			return new JsonResult(progress);
		}

		[HttpPost("AbortUpload")]
		public IActionResult AbortUpload([FromBody]Guid id)
		{
			IUploadProgress progress = _loggingForwarderServiceRepository.AbortUpload(id);

			if (progress == null)
				return NotFound();

			return new JsonResult(progress);
		}

		[HttpPost("DeleteProgress")]
		public IActionResult DeleteProgress([FromBody]Guid id)
		{
			// Returns 200 whether or not the id existed.
			_loggingForwarderServiceRepository.DeleteProgress(id);

			return Ok();
		}

		[HttpPost("ChangeLogPolicy")]
		public IActionResult ChangeLogPolicy([FromBody]string policy)
		{
			// The policy string is turned into a policy object by the factory before the manager
			// switches to it.
			var logPolicy = _logPolicyFactory.Get(policy);
			_loggingForwarderManager.ChangePolicy(logPolicy);

			return Ok();
		}

		private static string GetApiKey(IHeaderDictionary headers, IQueryCollection queryCollection)
		{
			// The header is checked before the query string, and exactly one value is required. If
			// the header is sent twice, Count is 2 and the query string is tried instead. Trimming
			// turns a whitespace-only value into an empty string, which the callers reject.
			if (headers != null && headers.TryGetValue(LoggingForwarderConstants.ApiKeyHttpHeader, out var headerValues) && headerValues.Count == 1)
				return headerValues[0]?.Trim();

			if (queryCollection != null && queryCollection.TryGetValue(LoggingForwarderConstants.ApiKeyHttpHeader, out var queryValues) && queryValues.Count == 1)
				return queryValues[0]?.Trim();

			return null;
		}

		private async Task<IPayload> GetPayload(string mimeType, Stream body, long? contentLength, CancellationToken cancellationToken)
		{
			// The threshold is 1,048,576 bytes. A 2,000,000-byte body goes to a file, a
			// 500,000-byte body stays in memory, and an unknown length goes to a file.
			if (contentLength == null || contentLength.Value > 1 * 1024 * 1024) // > 1 MB
			{
				// The timestamp uses a 12-hour clock ("hh"), so the GUID is what keeps names from
				// colliding.
				string file = Path.Combine(_fileSystemPayloadDir, DateTime.Now.ToString("yyyyMMdd_hhmmss") + "_" + Guid.NewGuid().ToString("N") + ".bin");
				long length;

				using (var fileStream = System.IO.File.OpenWrite(file))
				{
					await body.CopyToAsync(fileStream, 81920, cancellationToken);
					// The length comes from the bytes actually written, not from the request
					// header.
					length = fileStream.Length;
				}

				return new FileSystemPayload(_fileSystem, mimeType, file, length);
			}
			
			// Small bodies are copied into a byte array, so the returned payload does not depend
			// on the request stream.
			using (var stream = new MemoryStream())
			{
				await body.CopyToAsync(stream, 81920, cancellationToken);
				stream.Position = 0;
				return new BytesPayload(mimeType, stream.ToArray());
			}
		}
	}
}
