namespace AlsaNor.Data.MainDatabase;

/// <summary>
/// The main database's (alsanor.db) write gate, the one every repository takes; see
/// <see cref="MainDbWriteGate"/>.
/// </summary>
public interface IMainDbWriteGate : ISqliteWriteGate, IDisposable
{
}
