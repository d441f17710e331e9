/*
 * Has no members; a class implements it by naming it alone.
 */
namespace Application.RepositoryInterfaces;

public interface IDashboardRepository
{
}
