/*
 * No members are declared; it is bound per request scope.
 */
namespace Application.RepositoryInterfaces;

public interface IPageContextRepository
{
}
