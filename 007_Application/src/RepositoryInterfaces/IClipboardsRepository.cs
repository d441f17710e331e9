namespace Application.RepositoryInterfaces;

public interface IClipboardsRepository
{
}
