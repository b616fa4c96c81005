/*
 * Opt-in menu logging: Log passes a message to Write only when Enabled is set and Write is
 * non-null, and it swallows any exception from the writer.
 */
namespace Solsarel.Core.Gui {

	using System;

	public static class MenuDiagnostics {

		public static bool Enabled { get; set; } = false;

		public static Action<string> Write { get; set; }

		public static void Log(string message) {
			if (!Enabled) {
				return;
			}
			var write = Write;
			if (write == null) {
				return;
			}
			try {
				write(message);
			} catch {
			}
		}
	}
}
