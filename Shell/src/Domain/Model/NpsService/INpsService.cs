namespace Shell.Domain.Model.NpsService {
	/// <summary>
	/// The rating service is reached through the mediator only; this names it for the composition
	/// root.
	/// </summary>
	public interface INpsService {
	}
}
