/*
 * Passes application attribute, distribution and dependency calls straight to the application
 * repository with their arguments unchanged. The service holds no state and adds no checks, so
 * null results and errors come from the repository as they are.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

public sealed class ApplicationService : IApplicationService
{
    private readonly IApplicationRepository _repo;

    public ApplicationService(IApplicationRepository repo) => _repo = repo;

    public Task<ApplicationAttributesDto?> GetAttributesAsync(string applicationId, CancellationToken ct = default)
        => _repo.GetAttributesAsync(applicationId, ct);

    public Task<ApplicationDistributionDto?> GetDistributionAsync(string applicationId, string? scope, CancellationToken ct = default)
        => _repo.GetDistributionAsync(applicationId, scope, ct);

    public Task<ApplicationDependenciesDto?> GetDependenciesAsync(string applicationId, CancellationToken ct = default)
        => _repo.GetDependenciesAsync(applicationId, ct);

    /// <summary>
    /// The relationship text and the acting user are forwarded as given; any validation of them is
    /// left to the repository.
    /// </summary>
    public Task AddDependencyAsync(string applicationId, string otherApplicationId, string relationship,
        string authUser, CancellationToken ct = default) => _repo.AddDependencyAsync(
        applicationId, otherApplicationId, relationship, authUser, ct);

    /// <summary>
    /// Removal names the parent and child explicitly and takes no relationship or user, unlike
    /// AddDependencyAsync.
    /// </summary>
    public Task RemoveDependencyAsync(string parentApplicationId, string childApplicationId,
        CancellationToken ct = default) => _repo.RemoveDependencyAsync(parentApplicationId, childApplicationId, ct);
}
