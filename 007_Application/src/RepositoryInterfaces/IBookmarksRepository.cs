namespace Application.RepositoryInterfaces;

public interface IBookmarksRepository
{
}
