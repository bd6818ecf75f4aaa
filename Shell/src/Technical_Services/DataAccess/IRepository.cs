/*
 * Generic repository that returns all entities as an array and adds, deletes and updates single
 * entities.
 */
namespace Shell.Technical_Services.DataAccess {
	public interface IRepository<T> {
		T[] GetAll();
		void Add(T entity);
		void Delete(T entity);
		void Update(T entity);
	}
}
