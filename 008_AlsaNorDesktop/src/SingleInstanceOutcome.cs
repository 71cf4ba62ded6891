/*
 * Three outcomes of the single-instance check, with explicit values 0 through 2.
 */
namespace AlsaNor.Desktop;

public enum SingleInstanceOutcome
{
    Acquired = 0,
    AlreadyRunning = 1,
    DataRootUnusable = 2,
}
