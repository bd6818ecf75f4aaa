/*
 * A softphone setting's identity, name, help text and invocable flag.
 */
using System;

namespace Shell.Domain.Types.SoftphoneSettings {
	public interface ISoftphoneSetting {
		Guid Id { get; set; }
		string Name { get; set; }
		string HelpText { get; set; }
		bool CanInvoke { get; set; }
	}
}
