/*
 * Empty; any class can implement it, and it is registered scoped.
 */
namespace Application.RepositoryInterfaces;

public interface IViewsRepository
{
}
