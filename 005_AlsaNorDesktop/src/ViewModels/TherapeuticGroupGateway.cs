/*
 * Adapts a TherapeuticGroupReader to ITherapeuticGroupGateway by passing each call, with its
 * argument and cancellation token, straight to the reader and returning the reader's task
 * unchanged.
 */
using AlsaNor.Data.Catalogue;
namespace AlsaNor.Desktop.ViewModels;
/// <summary>
/// A null reader is rejected at construction; the read methods add no caching or error handling, so
/// results, exceptions and cancellation come from the reader as-is.
/// </summary>
public sealed class TherapeuticGroupGateway : ITherapeuticGroupGateway { private readonly TherapeuticGroupReader _reader; public TherapeuticGroupGateway(TherapeuticGroupReader reader) { ArgumentNullException.ThrowIfNull(reader); _reader = reader; } public Task<IReadOnlyList<TherapeuticNode>> ReadSystemsAsync(CancellationToken cancellationToken = default) => _reader.ReadSystemsAsync(cancellationToken); public Task<IReadOnlyList<TherapeuticNode>> ReadPathsAsync(string system, CancellationToken cancellationToken = default) => _reader.ReadPathsAsync(system, cancellationToken); public Task<IReadOnlyList<ClassifiedDrug>> ReadDrugsAsync(string path, CancellationToken cancellationToken = default) => _reader.ReadDrugsAsync(path, cancellationToken); }
