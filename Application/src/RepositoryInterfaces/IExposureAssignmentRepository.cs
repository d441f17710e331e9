/*
 * Reads go from an exposure reference down to its subjects and one target, besides the overview
 * and the resolved list. Rules are saved whole and deleted by assignment id. Tasks are sent either
 * from a chosen send or for a holder, and saves and sends take the acting user.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Who holds each exposure finding, the manual assignment rules, and task sends.</summary>
public interface IExposureAssignmentRepository
{
    Task<ExposureAssignmentOverviewDto> GetOverviewAsync(CancellationToken ct);
    Task<IReadOnlyList<ExposureAssignmentSubjectDto>> GetSubjectsAsync(string cref, CancellationToken ct);
    /// <summary>Null when no exposure has that reference.</summary>
    Task<ExposureAssignmentTargetDto> GetTargetAsync(string cref, string subject, CancellationToken ct);
    Task<IReadOnlyList<ExposureAssignmentResolvedDto>> GetResolvedAsync(CancellationToken ct);
    Task<ExposureAssignmentSaveResultDto> SaveAsync(ExposureAssignmentSaveDto rule, string authUser, CancellationToken ct);
    Task<bool> DeleteAsync(int assignmentId, CancellationToken ct);
    Task<ExposureTaskSendResultDto> SendAsync(ExposureTaskSendDto send, string authUser, CancellationToken ct);
    Task<ExposureTaskSendResultDto> SendForHolderAsync(ExposureTaskHolderSendDto send, string authUser, CancellationToken ct);
}
