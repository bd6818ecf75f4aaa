/*
 * Writes log messages, with or without a category.
 */
namespace Shell.Technical_Services {
	public interface ILoggerWrapper {
		void Write(string message);
		void Write(string message, string category);
	}
}
