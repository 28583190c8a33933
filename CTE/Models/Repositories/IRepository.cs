using System;
using System.ComponentModel;
using System.Linq;


namespace CTE.Models.Repositories
{
  /// <summary>Stores domain objects and keeps track of their changes until they are saved.</summary>
  public interface IRepository
  {
    event EventHandler<CancelEventArgs> SavingChanges;

    IQueryable<T> Query<T>() where T: class;

    void Add<T>(params T[] entities) where T: class;

    void Delete<T>(params T[] entities) where T: class;

    bool CheckForChanges();

    int SaveChanges();

    void AbandonChanges();
  }
}
