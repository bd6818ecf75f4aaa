/*
 * Reports an exception with a description; critical defaults to true.
 */
using System;

namespace Shell.Domain.Model.ErrorReportingService {
	public interface IErrorReportingService {
		void ReportError(Exception ex, string description, bool critical = true);
	}
}
