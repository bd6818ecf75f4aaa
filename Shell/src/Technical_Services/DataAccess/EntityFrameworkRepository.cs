/*
 * Stores entities of one type through its own DbContext and answers reads from an in-memory list.
 * That list is reloaded from the database after each successful write. Every public operation
 * takes the same lock.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Shell.Technical_Services.DataAccess
{
    [ExcludeFromCodeCoverage]
    public class EntityFrameworkRepository<T, TDbContext> : IRepository<T> where T : class where TDbContext : DbContext, new()
    {
        private readonly TDbContext context;
        private readonly object lockObject = new object();
        private List<T> cache = new List<T>();

        public EntityFrameworkRepository()
        {
            context = new TDbContext();
            context.Database.CreateIfNotExists();
            // False runs the initializer only if it has not already run for this context type in
            // the app domain.
            context.Database.Initialize(false);
            UpdateCache();
        }

        public T[] GetAll()
        {
            lock (lockObject)
            {
                // Returns a copy of the list, so callers cannot change the cache itself, though
                // the entities are the context's tracked instances.
                return cache.ToArray();
            }
        }
        
        public void Add(T t)
        {
            lock (lockObject)
            {
                context.Set<T>().Add(t);
                // If SaveChanges throws, the cache is not reloaded and keeps its previous
                // contents, and the entity is detached so that later saves do not retry it.
                try
                {
                    context.SaveChanges();
                }
                catch
                {
                    context.Entry(t).State = EntityState.Detached;
                    throw;
                }
                UpdateCache();
            }
        }
        
        public void Delete(T t)
        {
            lock (lockObject)
            {
                context.Set<T>().Remove(t);
                context.SaveChanges();
                UpdateCache();
            }
        }

        public void Update(T t)
        {
            lock (lockObject)
            {
                // t is not read. The call saves every change the context already tracks, which
                // covers entities taken from GetAll, since this context loaded them.
                context.SaveChanges();
                UpdateCache();
            }
        }

        private void UpdateCache()
        {
            cache = context.Set<T>().ToList();
        }
    }
}
