/*
 * Every reported error goes to the Enterprise Library logger twice: first as one formatted text
 * line, then as a structured entry that carries the exception object and the description. Critical
 * errors are also appended to a list guarded by a lock, and every change to that list publishes a
 * copy of it through the mediator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Types;
using Shell.Technical_Services.Messaging;

namespace Shell.Domain.Model.ErrorReportingService {
	/// <summary>
	/// Logs every reported error, tracks it as an "[Exception]" entry on "RI", and keeps the
	/// critical ones for the main window's error list (RequestErrorsMessageBag is answered with
	/// ReportErrorsMessageBag, RequestErrorsResetMessageBag clears the list).
	/// </summary>
	public class ErrorReportingService : IErrorReportingService {
		private readonly IMediatorFacade mediatorFacade;
		private readonly List<ErrorItem> errors = new List<ErrorItem>();

		public ErrorReportingService(IMediatorFacade mediatorFacade, IConfiguration configuration) {
			this.mediatorFacade = mediatorFacade;
			mediatorFacade.Register(this);
		}

		~ErrorReportingService() {
			mediatorFacade.Unregister(this);
		}

		/// <summary>
		/// With critical set to false, the error is only logged, and the list and its listeners are
		/// left alone. ex may be null: string.Format writes a null argument as empty text, and the
		/// item's Description becomes string.Empty.
		/// </summary>
		public void ReportError(Exception ex, string description, bool critical = true) {
			Logger.Write(string.Format("{0}: {1}", description, ex));

			var logEntry = new LogEntry { Message = "[Exception]" };
			logEntry.Categories.Add("RI");
			logEntry.ExtendedProperties["Exception"] = ex;
			logEntry.ExtendedProperties["Description"] = description;
			Logger.Write(logEntry);

			if (!critical) {
				return;
			}

			lock (this.errors) {
				this.errors.Add(new ErrorItem {
					Critical = true,
					DateTime = DateTime.Now,
					Title = description,
					Description = ex == null ? string.Empty : ex.Message,
					Exception = ex
				});
			}

			// This runs after the lock has been released, so mediator handlers that receive the
			// list never run while the lock is held.
			this.SendErrors();
		}

		[MediatorMessageSink("RequestErrorsMessageBag")]
		private void RequestErrorsMessageBag(RequestErrorsMessageBag bag) {
			this.SendErrors();
		}

		[MediatorMessageSink("RequestErrorsResetMessageBag")]
		private void RequestErrorsResetMessageBag(RequestErrorsResetMessageBag bag) {
			lock (this.errors) {
				this.errors.Clear();
			}

			this.SendErrors();
		}

		private void SendErrors() {
			ReportErrorsMessageBag bag;
			lock (this.errors) {
				// ToList copies the list while the lock is held. Receivers therefore get a
				// snapshot that a later Add or Clear cannot change under them.
				bag = new ReportErrorsMessageBag { Errors = this.errors.ToList() };
			}

			this.mediatorFacade.NotifyColleagues("ReportErrorsMessageBag", bag);
		}
	}
}
