/*
 * Declares no members; the composition binds it once per request scope.
 */
namespace Application.RepositoryInterfaces;

public interface IACollectionClassRepository
{
}
