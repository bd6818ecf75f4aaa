namespace Shell.Domain.Model.DomainService {
	/// <summary>
	/// The domain service is reached through the mediator only; this names it for the composition
	/// root.
	/// </summary>
	public interface IDomainService {
	}
}
