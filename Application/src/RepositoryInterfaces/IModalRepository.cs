/*
 * Declares nothing, so it carries only the type itself into the container.
 */
namespace Application.RepositoryInterfaces;

public interface IModalRepository
{
}
