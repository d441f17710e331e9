using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

// PLACEHOLDER until its job's issue writes it.
public sealed class BookmarksRepository : IBookmarksRepository
{

}
