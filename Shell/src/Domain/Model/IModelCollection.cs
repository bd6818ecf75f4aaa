namespace Shell.Domain.Model {
	/// <summary>
	/// The program's domain graph, built and started as a whole and kept alive while the program
	/// runs.
	/// </summary>
	public interface IModelCollection {
		Configuration.IConfiguration Configuration { get; }
	}
}
