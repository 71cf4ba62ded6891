/*
 * Declares the seams that view models call to read data and to carry out actions, one interface
 * per screen area. Reads return read-only lists or single records typed from the AlsaNor data,
 * reports, import and printing namespaces. Many writes also take the acting user's id. Each
 * Task-returning method ends with a CancellationToken that defaults to none, so callers may omit
 * it. The amounts shown are long integers with a Minor or Milli suffix. IBundledCatalogueSource,
 * IImportFileSource and the HasAReader property are synchronous.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>The steps of the first-run setup.</summary>
public enum FirstRunStep { Pharmacy, Staff, Discipline }

/// <summary>
/// Events are read over a half-open range of Unix milliseconds, where the start is included and the
/// end is not. For a day starting at 0, pass 0 and 86,400,000; an event stamped 86,400,000 then
/// falls in the next day's read, so back-to-back ranges neither overlap nor leave a gap.
/// </summary>
public interface IAttendanceRecordsGateway
{
    Task<IReadOnlyList<AlsaNor.Attendance.CheckIn.AttendanceEventRecord>> ReadBetweenAsync(long fromUnixMsInclusive, long toUnixMsExclusive, CancellationToken cancellationToken = default);
}

public interface IAuditLogGateway
{
    /// <summary>
    /// ReadAsync returns one page for the given query, while VerifyChainAsync takes no query at
    /// all, so its check is not scoped to the page on screen.
    /// </summary>
    Task<AlsaNor.Data.Reports.AuditLogPage> ReadAsync(AlsaNor.Data.Reports.AuditLogQuery query, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Audit.AuditChainVerification> VerifyChainAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Listing, previewing and restoring all use the same BackupEntry type, so an entry from ListAsync
/// can go through PreviewAsync and then be passed unchanged to RestoreAsync.
/// </summary>
public interface IBackupRestoreGateway
{
    Task<IReadOnlyList<AlsaNor.Data.Backup.BackupEntry>> ListAsync(CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Backup.RestorePreview> PreviewAsync(AlsaNor.Data.Backup.BackupEntry entry, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Backup.RestoreOutcome> RestoreAsync(AlsaNor.Data.Backup.BackupEntry entry, CancellationToken cancellationToken = default);
    /// <summary>
    /// Diagnostics are written under the given root path, and what was written comes back as the
    /// DiagnosticBundle result.
    /// </summary>
    Task<AlsaNor.Data.Backup.DiagnosticBundle> WriteDiagnosticsAsync(string destinationRoot, CancellationToken cancellationToken = default);
}

/// <summary>
/// Every branch change, including repair, send, receive and cancel, takes the acting user's id;
/// only the list, transfer list, item search and batch reads go without one.
/// </summary>
public interface IBranchesGateway
{
    Task<IReadOnlyList<AlsaNor.Data.Branches.BranchListing>> ListAsync(CancellationToken cancellationToken = default);
    Task<Guid> CreateAsync(string branchCode, string nameAr, string phone, string address, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task ApproveAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task SwitchActiveAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task HideAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task UnhideAsync(Guid branchId, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Branches.BranchRepairOutcome> RepairAsync(Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Branches.BranchTransferListing>> ListTransfersAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Inventory.ItemCard>> SearchItemsAsync(string query, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Inventory.CorrectableBatch>> ReadBatchesAsync(Guid itemId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A transfer is sent as a list of line requests to one target branch. Items for those lines
    /// can be found with SearchItemsAsync and their batches read with ReadBatchesAsync by item id.
    /// </summary>
    Task<AlsaNor.Data.Branches.SentBranchTransfer> SendAsync(Guid toBranchId, IReadOnlyList<AlsaNor.Data.Branches.BranchTransferLineRequest> lines, string notes, Guid actingAppUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Receive and cancel are keyed by the transfer id, such as one from ListTransfersAsync, not by
    /// a branch id.
    /// </summary>
    Task ReceiveAsync(Guid transferId, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task CancelAsync(Guid transferId, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// FileNames lists the bundled files, and ReadText takes one such name and returns the file's whole
/// content as a single string.
/// </summary>
public interface IBundledCatalogueSource
{
    IReadOnlyList<string> FileNames();
    string ReadText(string fileName);
}

/// <summary>
/// FindOpenAsync returns a nullable id, so callers must handle null before calling PeekAsync,
/// CloseAsync, HandoverAsync or the report methods, which all take a non-null session id.
/// </summary>
public interface ICashSessionGateway
{
    Task<Guid?> FindOpenAsync(Guid appUserId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Sales.OpenedCashSession> OpenAsync(Guid appUserId, long openingFloatMinor, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Sales.CashSessionSnapshot> PeekAsync(Guid cashSessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Close and handover both take the counted cash as a Minor long plus a variance reason; the
    /// approver id defaults to null, so callers may leave it out.
    /// </summary>
    Task<AlsaNor.Data.Sales.ClosedCashSession> CloseAsync(Guid cashSessionId, Guid appUserId, long countedCashMinor, string varianceReason, Guid? approvedByAppUserId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// A handover names the outgoing session and user as well as the incoming user, all in one
    /// call.
    /// </summary>
    Task<AlsaNor.Data.Sales.CashDrawerHandover> HandoverAsync(Guid fromCashSessionId, Guid fromAppUserId, Guid toAppUserId, long countedCashMinor, string varianceReason, Guid? approvedByAppUserId = null, CancellationToken cancellationToken = default);
    Task ClearSubmittedCountAsync(Guid cashSessionId, Guid actingAppUserId, Guid? approvedByAppUserId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Composing the shift report and marking the Z report printed are separate calls keyed by the
    /// same session id.
    /// </summary>
    Task<AlsaNor.Printing.Receipts.PrintedDocument> ComposeShiftReportAsync(Guid cashSessionId, CancellationToken cancellationToken = default);
    Task MarkZReportPrintedAsync(Guid cashSessionId, CancellationToken cancellationToken = default);
}

public interface ICashboxGateway
{
    Task<IReadOnlyList<AlsaNor.Data.Sales.ExpenseCategoryListing>> ReadCategoriesAsync(CancellationToken cancellationToken = default);
    Task<Guid> CreateCategoryAsync(string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Sales.RecordedExpense> RecordAsync(AlsaNor.Data.Sales.ExpenseRequest request, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Sales.RecordedDrawerCash> RecordDrawerCashAsync(AlsaNor.Data.Sales.DrawerCashRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the cash session methods, the approver id here has no default, so every call must
    /// pass it, even as null.
    /// </summary>
    Task<AlsaNor.Data.Sales.RecordedExpense> ReverseAsync(Guid expenseId, string noteAr, Guid actingAppUserId, Guid? approvedByUserId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Reports.CashBook> ReadCashBookAsync(Guid cashSessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The same threshold read also appears on IItemCardGateway, so one implementation can serve
    /// both seams.
    /// </summary>
    Task<AlsaNor.Data.Settings.ApprovalThresholds> ReadApprovalThresholdsAsync(CancellationToken cancellationToken = default);
}

public interface IClinicalLayerGateway
{
    Task<IReadOnlyList<AlsaNor.Data.Prescriptions.PrescriptionQueueRow>> ReadQueueAsync(CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Prescriptions.PrescriptionDetail> ReadPrescriptionAsync(Guid prescriptionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// One call answers with a named tuple: Findings holds the duplicated ingredients across the
    /// given item ids, and Catalogue holds the CarriedBy entries.
    /// </summary>
    Task<(IReadOnlyList<AlsaNor.Data.Prescriptions.DuplicatedIngredient> Findings, IReadOnlyList<AlsaNor.Data.Prescriptions.CarriedBy> Catalogue)> CheckAsync(IReadOnlyList<Guid> itemIds, CancellationToken cancellationToken = default);
}

public interface ICustomerCreditReader
{
    /// <summary>
    /// Credit standing comes back as one tuple. The limit is nullable, but OutstandingMinor is a
    /// plain long and can never be null.
    /// </summary>
    Task<(bool IsCreditAllowed, long? CreditLimitMinor, long OutstandingMinor)> ReadAsync(Guid customerId, CancellationToken cancellationToken = default);
}

public interface ICustomerDisplayBranding
{
    Task<string> ReadPharmacyNameArAsync(CancellationToken cancellationToken = default);
}

public interface IDebtCollectionGateway
{
    /// <summary>
    /// Debts are collected through a request object. Reversal and receipt composition are both
    /// keyed by customerPaymentId, and reversal also needs a user id and a reason.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Reports.DebtorRow>> ReadDebtorsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Reports.StatementRow>> ReadStatementAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Sales.DebtPaymentResult> CollectAsync(AlsaNor.Data.Sales.DebtPaymentRequest request, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Sales.DebtPaymentResult> ReverseAsync(Guid customerPaymentId, Guid appUserId, string reason, CancellationToken cancellationToken = default);
    Task<AlsaNor.Printing.Receipts.PrintedDocument> ComposeAsync(Guid customerPaymentId, CancellationToken cancellationToken = default);
}

public interface IDocumentNumberingGateway
{
    Task<IReadOnlyList<AlsaNor.Data.Sequences.NumberSequenceState>> ReadAllAsync(CancellationToken cancellationToken = default);
}

public interface IDrugCatalogueGateway
{
    Task<long> CountAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Catalogue.CatalogueEntry>> SearchAsync(string query, CancellationToken cancellationToken = default);
    /// <summary>
    /// PullAsync takes one catalogue id with the pull choices, while LoadCatalogueAsync takes a
    /// whole sheet with a column map and a source name.
    /// </summary>
    Task<Guid> PullAsync(Guid catalogueId, AlsaNor.Data.Catalogue.CataloguePull choices, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Import.CatalogueLoadOutcome> LoadCatalogueAsync(AlsaNor.Core.Import.ImportSheet sheet, AlsaNor.Core.Import.CatalogueColumns map, string sourceName, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

public interface IDrugLocatorGateway
{
    /// <summary>
    /// Callers that omit limit pass 12.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Inventory.ItemCard>> SearchAsync(string query, int limit = 12, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Inventory.DrugLocation>> LocateAsync(Guid itemId, CancellationToken cancellationToken = default);
}

public interface IExpiryGateway
{
    Task<AlsaNor.Data.Reports.ExpiryHorizonReport> ReadAsync(CancellationToken cancellationToken = default);
}

public interface IFeedbackGateway
{
    Task<Guid> RaiseAsync(string kind, string body, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Feedback.FeedbackNote>> ListAsync(CancellationToken cancellationToken = default);
}

public interface IFirstRunGateway
{
    /// <summary>
    /// Only ProvisionAsync works without an acting user id and returns a SignedInUser; adding
    /// employees and work shifts both require an acting user id.
    /// </summary>
    Task<AlsaNor.Data.Identity.SignedInUser> ProvisionAsync(AlsaNor.Data.Identity.FirstRunDetails details, CancellationToken cancellationToken = default);
    /// <summary>
    /// The wage is a long on the Milli scale its name carries, and the wage type is a free string.
    /// </summary>
    Task<Guid> AddEmployeeAsync(string employeeCode, string fullNameAr, string jobTitle, long baseWageMilli, string wageType, Guid actingAppUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Start and end are minutes from midnight, so 08:30 is 8 × 60 + 30 = 510. The end may be null.
    /// </summary>
    Task<Guid> AddWorkShiftAsync(string nameAr, int startMinuteOfDay, int graceMinutes, int? endMinuteOfDay, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

public interface IForecastGateway
{
    Task<AlsaNor.Data.Reports.DemandForecastReport> ReadAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// AskWhichFile returns a path for Open to read. The returned Stream is IDisposable, so whoever
/// calls Open should dispose it.
/// </summary>
public interface IImportFileSource
{
    string AskWhichFile();
    Stream Open(string path);
}

public interface IIngredientRegisterGateway
{
    /// <summary>
    /// When query is omitted, null is passed.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Inventory.IngredientRow>> ReadRegisterAsync(string query = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Inventory.CompositionRow>> ReadCompositionAsync(Guid itemId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Items that share the ingredient are listed with excludeItemId left out of the results.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Inventory.SharesIngredientRow>> ReadSharesAsync(Guid ingredientId, Guid excludeItemId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Inventory.ItemCard>> SearchItemsAsync(string query, int limit, CancellationToken cancellationToken = default);
    Task<Guid> CreateAsync(string nameEn, string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Strength is passed as a scaled long plus a separate unit string rather than as a decimal.
    /// </summary>
    Task AttachAsync(Guid itemId, Guid ingredientId, long strengthScaled, string strengthUnit, bool isPrimary, Guid actingAppUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Detach takes an itemIngredientId, which is a different id from the itemId and ingredientId
    /// that AttachAsync takes.
    /// </summary>
    Task<bool> DetachAsync(Guid itemIngredientId, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<bool> RetireAsync(Guid ingredientId, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

public interface IInsuranceRegistryGateway
{
    Task<IReadOnlyList<AlsaNor.Data.Sales.InsurerRow>> ReadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Claim terms are given as a count of days in a long.
    /// </summary>
    Task<Guid> CreateAsync(string nameAr, string nameEn, string contact, long claimTermsDays, Guid actingAppUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// One method both turns a company on and turns it off, chosen by the active flag.
    /// </summary>
    Task<bool> SetActiveAsync(Guid companyId, bool active, Guid actingAppUserId, CancellationToken cancellationToken = default);
}

public interface IIntegrityCheckGateway
{
    Task<ManualIntegrityPass> RunManualPassAsync(bool autoCorrect, CancellationToken cancellationToken = default);
}

public interface IInvoiceScanGateway
{
    Task<AlsaNor.Core.Import.ScannedAttempt> ScanAsync(string imagePath, CancellationToken cancellationToken = default);
}

public interface IItemCardGateway
{
    Task<AlsaNor.Data.Settings.ApprovalThresholds> ReadApprovalThresholdsAsync(CancellationToken cancellationToken = default);
    Task<Guid> CreateAsync(AlsaNor.Data.Inventory.NewItem item, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task UpdateAsync(Guid itemId, AlsaNor.Data.Inventory.NewItem item, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<AlsaNor.Data.Inventory.ItemEditCard> ReadForEditAsync(Guid itemId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AlsaNor.Data.Inventory.ItemCard>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default);
    Task<(IReadOnlyList<AlsaNor.Data.Inventory.CatalogueChoice> Categories, IReadOnlyList<AlsaNor.Data.Inventory.CatalogueChoice> Manufacturers, IReadOnlyList<AlsaNor.Data.Inventory.CatalogueChoice> DosageForms)> ReadCatalogueAsync(CancellationToken cancellationToken = default);
    Task<Guid> CreateCategoryAsync(string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default);
    Task<Guid> CreateManufacturerAsync(string nameAr, Guid actingAppUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The rounding step uses the Milli suffix, a different scale name from the Minor amounts in
    /// the cash seams.
    /// </summary>
    Task<long> ReadCashRoundingStepMilliAsync(CancellationToken cancellationToken = default);
}

public interface INearestLiveBatchReader
{
    /// <summary>
    /// The result is a nullable batch id, so callers must handle null before using it as a batch.
    /// </summary>
    Task<Guid?> FindNearestLiveBatchAsync(Guid itemId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Its FindOpenAsync has the same signature as the one on ICashSessionGateway, so one class can
/// implement both, and a view model that only needs the lookup can depend on this smaller
/// interface.
/// </summary>
public interface IOpenCashSessionReader
{
    Task<Guid?> FindOpenAsync(Guid appUserId, CancellationToken cancellationToken = default);
}

public interface IOpenShiftsGateway
{
    /// <summary>
    /// The user id is nullable, so the read can also be made with no user signed in.
    /// </summary>
    Task<IReadOnlyList<AlsaNor.Data.Sales.OpenShiftOnThisDevice>> ReadAsync(Guid? signedInUserId, CancellationToken cancellationToken = default);
}

public interface IPrescriptionScanGateway
{
    Task<PrescriptionReading> ScanAsync(string imagePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// HasAReader is a synchronous property, so it can be read before ScanAsync is awaited.
    /// </summary>
    bool HasAReader { get; }
}
