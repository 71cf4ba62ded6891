using AlsaNor.Data.Audit;
using AlsaNor.Data.Reports;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// قراءة سجلّ التدقيق عبر <see cref="AuditLogReader"/> وتحقّق السلسلة عبر
/// <see cref="AuditChainVerifier"/> — لا منطق هنا.
/// </summary>
public sealed class AuditLogGateway : IAuditLogGateway
{
    /// <summary>
    /// This class only delegates: reading and verification keep whatever behaviour the reader and
    /// verifier have, including their errors and cancellation.
    /// </summary>
    private readonly AuditLogReader _reader;
    private readonly AuditChainVerifier _verifier;

    /// <param name="reader">قارئ السجلّ.</param>
    /// <param name="verifier">محقِّق السلسلة.</param>
    public AuditLogGateway(AuditLogReader reader, AuditChainVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(verifier);
        _reader = reader;
        _verifier = verifier;
    }

    /// <inheritdoc />
    public Task<AuditLogPage> ReadAsync(AuditLogQuery query, CancellationToken cancellationToken = default)
    {
        // The task is returned without awaiting it, so exceptions surface to the caller's await
        // and not here.
        return _reader.ReadAsync(query, cancellationToken);
    }

    /// <inheritdoc />
    public Task<AuditChainVerification> VerifyChainAsync(CancellationToken cancellationToken = default)
    {
        // Verification runs over the whole chain in one call, so its cost grows with the size of
        // the log.
        return _verifier.VerifyAsync(cancellationToken);
    }
}
