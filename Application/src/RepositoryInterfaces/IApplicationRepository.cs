/*
 * Reads an application's attributes, its distribution optionally narrowed by scope, and its
 * dependencies, each as a nullable result, and adds or removes a dependency link. Adding takes the
 * relationship and the acting user; removing names the parent and child ids.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IApplicationRepository
{
    Task<ApplicationAttributesDto?> GetAttributesAsync(string applicationId, CancellationToken ct = default);
    Task<ApplicationDistributionDto?> GetDistributionAsync(string applicationId, string? scope, CancellationToken ct = default);
    Task<ApplicationDependenciesDto?> GetDependenciesAsync(string applicationId, CancellationToken ct = default);
    Task AddDependencyAsync(string applicationId, string otherApplicationId, string relationship, string authUser, CancellationToken ct = default);
    Task RemoveDependencyAsync(string parentApplicationId, string childApplicationId, CancellationToken ct = default);
}
