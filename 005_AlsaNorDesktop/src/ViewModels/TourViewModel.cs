/*
 * Runs a fixed, ordered onboarding walkthrough: a static list of steps, an index into it, and
 * commands that move forward, move back or end the tour. Changing the index re-raises every
 * derived display property. Each move raises DestinationRequested with the step's screen name when
 * it has one, so a host can navigate there. Finishing records completion in the injected store,
 * and that same store decides whether the tour starts by itself at launch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlsaNor.Desktop.Onboarding;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// يدير خطوات الجولة التعريفيّة كلَّها، على أن خطواتها هي الحقيقة وليست الواجهة.
/// </summary>
public sealed partial class TourViewModel : ObservableObject
{
    /// <summary>
    /// The array order is the tour order, so Index runs from 0 to Count - 1 over these ten steps.
    /// The first two have no destination and trigger no navigation.
    /// </summary>
    public static readonly IReadOnlyList<TourStep> Steps = new TourStep[]
    {
        new(
            "أهلًا بك في CARE",
            "جولةٌ قصيرة تُريك أين كلُّ شيء. تقدر تخرج منها في أيّ لحظة، وتعيدها متى شئت من الإعدادات ← «الجولة التعريفيّة».",
            Destination: null),

        new(
            "الشريط الجانبيّ",
            "كلُّ شاشات البرنامج على الشريط الجانبيّ، والمفتوحةُ منها تظهر بخلفيّةٍ فاتحة فتعرف أين أنت. الشريطُ يختفي وحدَه في شاشة البيع لتأخذ العرضَ كلَّه.",
            Destination: null),

        new(
            "البيع",
            "قلبُ البرنامج. امسح الباركود أو ابحث بالاسم بمفتاح F2، وعدّل كميّةَ السطر بمفتاح F3. إن جاءك زبونٌ مستعجل، علّق الفاتورةَ بمفتاح F7 واسترجعها بمفتاح F8. والإتمامُ بمفتاح F10، ولوحةُ الاختصارات كلُّها على مفتاح F1.",
            "Sale"),

        new(
            "الخزينة والورديّة",
            "الورديّةُ تبدأ بفلوس البداية وتنتهي بجردِ الصندوق. الفرقُ بين المحسوب والمعدود يظهر لك قبل الإغلاق، ولا شيء يُقفَل من دون أن تراه.",
            "Cashbox"),

        new(
            "المخزون",
            "أرصدةُ الأصناف ودفعاتُها وصلاحيّاتُها ومواقعُها على الرفوف. من هنا يبدأ الاستلامُ من المورّد والجردُ وتصحيحُ الأرصدة.",
            "Inventory"),

        new(
            "الديون",
            "من اشترى بالأجل، وكم عليه، ومتى سدّد. التحصيلُ يُسجَّل بسندٍ له رقمٌ متسلسل، وكشفُ الحساب يطلع منه مباشرة.",
            "Debts"),

        new(
            "الوصفات",
            "صرفُ الوصفة وتسليمُها، ومرادفاتُ البحث حتى يجد الصيدلانيُّ الدواءَ بأيّ اسمٍ يعرفه الزبون.",
            "Prescriptions"),

        new(
            "التقارير",
            "المبيعاتُ والأرباحُ والحركةُ وسلامةُ البيانات. كلُّ تقريرٍ يُطبَع على A4 ويُصدَّر، والأرقامُ فيه بنفس الشكل الذي على الشاشة.",
            "Reports"),

        new(
            "الإعدادات",
            "هويّةُ الصيدليّة على الفاتورة، والطابعةُ ودرجُ النقد، والعتبات، وصلاحيّاتُ الموافقة. ومن هنا تعيد هذه الجولةَ في أيّ وقت.",
            "Settings"),

        new(
            "خلصنا",
            "هذا كلُّ شيء. إذا احتجت مساعدةً لاحقًا، شاشةُ «الدعم» فيها طريقةُ التواصل وحزمةُ التشخيص التي تُرسَل معها.",
            "Support"),
    };

    private readonly ITourStore _store;

    /// <summary>
    /// Every property listed here reads Index. Leaving one out would make bound views keep the
    /// previous step's text or buttons after a move.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(TitleAr), nameof(BodyAr),
                              nameof(ProgressAr), nameof(IsFirst), nameof(CanGoBack),
                              nameof(IsLast), nameof(NextLabelAr))]
    private int _index;

    [ObservableProperty]
    private bool _isRunning;

    public TourViewModel(ITourStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>الشاشة المطلوبة للخطوة الحاليّة، ليُغلق الطبقةَ ويتركها تصل إليها.</summary>
    public event EventHandler<string>? DestinationRequested;

    public TourStep Current => Steps[Index];

    public string TitleAr => Current.TitleAr;

    public string BodyAr => Current.BodyAr;

    /// <summary>
    /// Index is zero-based, so the first step shows "1 من 10" and the last shows "10 من 10".
    /// </summary>
    public string ProgressAr => $"{Index + 1} من {Steps.Count}";

    public bool IsFirst => Index == 0;

    public bool CanGoBack => !IsFirst;

    public bool IsLast => Index == Steps.Count - 1;

    public string NextLabelAr => IsLast ? "إنهاء" : "التالي";

    public bool ShouldRunOnStartup => !_store.HasSeen;

    /// <summary>يبدأ الجولة من أوّلها، ويعلن شاشَتها إن كانت لها واحدة.</summary>
    public void Start()
    {
        Index = 0;
        IsRunning = true;
        // Announce runs after the reset, so it reports step 0, which has a null destination and
        // raises nothing.
        Announce();
    }

    /// <summary>يبدأ الجولة ما لم يرها مستخدمٌ قطّ، لتجري مرّةً واحدةً على كلّ جهاز.</summary>
    public void StartIfUnseen()
    {
        // The result depends only on the store's HasSeen, so once Finish has called MarkSeen,
        // later launches skip the tour.
        if (ShouldRunOnStartup)
            Start();
    }

    [RelayCommand]
    private void Next()
    {
        // On the last step, Next ends the tour instead of advancing, so Index never passes Count -
        // 1 and Current never reads past the array.
        if (IsLast)
        {
            Finish();
            return;
        }

        Index++;
        Announce();
    }

    [RelayCommand]
    private void Back()
    {
        // Returning early keeps Index from reaching -1.
        if (IsFirst)
            return;

        Index--;
        Announce();
    }

    [RelayCommand]
    private void Finish()
    {
        // Index is left as it was; only Start resets it to 0. Ending early through this command
        // still marks the tour as seen.
        IsRunning = false;
        _store.MarkSeen();
    }

    private void Announce()
    {
        // A null destination and an empty one are both treated as having no screen to open.
        var target = Current.Destination;
        if (!string.IsNullOrEmpty(target))
            DestinationRequested?.Invoke(this, target);
    }
}
