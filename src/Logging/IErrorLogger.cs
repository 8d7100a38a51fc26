namespace TELTATRO.Common.Logging {

	/// <summary>Handed in by the caller; the library only reports to it.</summary>
	public interface IErrorLogger {

		void AddWarningToErrorLog(string message);

	} // IErrorLogger

} // namespace
