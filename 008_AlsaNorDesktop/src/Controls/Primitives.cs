/*
 * Defines five lookless WPF controls that hold only dependency properties and take their visuals
 * from a style keyed on their own type. Each string property that can be left blank is paired with
 * a read-only flag (HasText, HasUnit, HasDetail or HasAction), so a template can collapse an empty
 * part by binding to that flag. A change callback on the string property keeps the flag in step,
 * and a whitespace-only string counts as empty. The controls share no state. They share only the
 * tone and kind enums, and CareBadge and CareStatCard both use BadgeTone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlsaNor.Desktop.Controls;

/// <summary>
/// A brief, inline status message — a transient outcome or a queued-work line — with a tone.
/// <see cref="HasText"/> is kept in step with <see cref="Text"/> so the template can hide an empty banner.
/// </summary>
public sealed class CareBanner : Control
{
    /// <summary>
    /// The default is the empty string, and WPF only runs the callback when the value actually
    /// changes. The HasText default of false therefore already matches an untouched banner.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(CareBanner), new PropertyMetadata(string.Empty, OnTextChanged));

    /// <summary>
    /// The key stays private so that only this class can write HasText. Outside code that calls
    /// SetValue on HasTextProperty gets an InvalidOperationException, because the property is
    /// read-only.
    /// </summary>
    private static readonly DependencyPropertyKey HasTextKey =
        DependencyProperty.RegisterReadOnly(nameof(HasText), typeof(bool), typeof(CareBanner), new PropertyMetadata(false));

    /// <summary>
    /// This public identifier is what bindings and triggers use. It can be read but not written.
    /// </summary>
    public static readonly DependencyProperty HasTextProperty = HasTextKey.DependencyProperty;

    /// <summary>
    /// A banner that never sets Tone shows as BannerTone.Info.
    /// </summary>
    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(BannerTone), typeof(CareBanner), new PropertyMetadata(BannerTone.Info));

    /// <summary>
    /// Pointing the default style key at this type makes WPF look up a style for CareBanner.
    /// Without this line it would resolve the base Control's style, which has no template, and
    /// nothing would render.
    /// </summary>
    static CareBanner() => DefaultStyleKeyProperty.OverrideMetadata(typeof(CareBanner), new FrameworkPropertyMetadata(typeof(CareBanner)));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    /// <summary>
    /// HasText has no setter. It changes only through OnTextChanged.
    /// </summary>
    public bool HasText => (bool)GetValue(HasTextProperty);
    public BannerTone Tone { get => (BannerTone)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }

    /// <summary>
    /// Examples: Text = "Saved" sets HasText to true, and Text = "   " sets it back to false.
    /// Setting Text to null also gives false, because the as cast yields null and
    /// IsNullOrWhiteSpace(null) is true.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CareBanner)d).SetValue(HasTextKey, !string.IsNullOrWhiteSpace(e.NewValue as string));
}

/// <summary>
/// A short label with a tone, for a state that needs recognising at a glance.
/// </summary>
public sealed class CareBadge : Control
{
    /// <summary>
    /// Same Text and HasText pattern as CareBanner, but the tone comes from the separate BadgeTone
    /// enum.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(CareBadge), new PropertyMetadata(string.Empty, OnTextChanged));

    private static readonly DependencyPropertyKey HasTextKey =
        DependencyProperty.RegisterReadOnly(nameof(HasText), typeof(bool), typeof(CareBadge), new PropertyMetadata(false));

    public static readonly DependencyProperty HasTextProperty = HasTextKey.DependencyProperty;

    /// <summary>
    /// Defaults to BadgeTone.Neutral, which CareStatCard also uses as its default.
    /// </summary>
    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(BadgeTone), typeof(CareBadge), new PropertyMetadata(BadgeTone.Neutral));

    static CareBadge() => DefaultStyleKeyProperty.OverrideMetadata(typeof(CareBadge), new FrameworkPropertyMetadata(typeof(CareBadge)));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool HasText => (bool)GetValue(HasTextProperty);
    public BadgeTone Tone { get => (BadgeTone)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }

    /// <summary>
    /// A null or whitespace badge text leaves HasText false, so the template can hide the badge
    /// entirely.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CareBadge)d).SetValue(HasTextKey, !string.IsNullOrWhiteSpace(e.NewValue as string));
}

/// <summary>
/// One figure with its caption and an optional unit.
/// </summary>
public sealed class CareStatCard : Control
{
    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(CareStatCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FigureProperty = DependencyProperty.Register(
        nameof(Figure), typeof(string), typeof(CareStatCard), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Only Unit has a change callback here. Caption and Figure have no derived flag, so a blank
    /// caption or figure is still laid out.
    /// </summary>
    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit), typeof(string), typeof(CareStatCard), new PropertyMetadata(string.Empty, OnUnitChanged));

    private static readonly DependencyPropertyKey HasUnitKey =
        DependencyProperty.RegisterReadOnly(nameof(HasUnit), typeof(bool), typeof(CareStatCard), new PropertyMetadata(false));

    public static readonly DependencyProperty HasUnitProperty = HasUnitKey.DependencyProperty;

    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(BadgeTone), typeof(CareStatCard), new PropertyMetadata(BadgeTone.Neutral));

    /// <remarks>
    /// Off by default, so the figure keeps its tabular face.
    /// </remarks>
    public static readonly DependencyProperty ProseProperty = DependencyProperty.Register(
        nameof(Prose), typeof(bool), typeof(CareStatCard), new PropertyMetadata(false));

    static CareStatCard() => DefaultStyleKeyProperty.OverrideMetadata(typeof(CareStatCard), new FrameworkPropertyMetadata(typeof(CareStatCard)));

    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    /// <summary>
    /// Figure is a string, so any number formatting has to happen before the value is set. This
    /// control does no formatting.
    /// </summary>
    public string Figure { get => (string)GetValue(FigureProperty); set => SetValue(FigureProperty, value); }
    public string Unit { get => (string)GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
    public bool HasUnit => (bool)GetValue(HasUnitProperty);
    public BadgeTone Tone { get => (BadgeTone)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }
    public bool Prose { get => (bool)GetValue(ProseProperty); set => SetValue(ProseProperty, value); }

    /// <summary>
    /// Example: Unit = "kg" sets HasUnit to true, and clearing Unit to "" sets it back to false.
    /// </summary>
    private static void OnUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CareStatCard)d).SetValue(HasUnitKey, !string.IsNullOrWhiteSpace(e.NewValue as string));
}

/// <summary>
/// The one view shape for a collection's "loading / failed / empty" states, with an optional detail
/// line and an optional action.
/// </summary>
public sealed class CareStateBlock : Control
{
    /// <summary>
    /// A block whose Kind is never set starts in the Loading state.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(StateKind), typeof(CareStateBlock), new PropertyMetadata(StateKind.Loading));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(CareStateBlock), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
        nameof(Detail), typeof(string), typeof(CareStateBlock), new PropertyMetadata(string.Empty, OnDetailChanged));

    private static readonly DependencyPropertyKey HasDetailKey =
        DependencyProperty.RegisterReadOnly(nameof(HasDetail), typeof(bool), typeof(CareStateBlock), new PropertyMetadata(false));

    public static readonly DependencyProperty HasDetailProperty = HasDetailKey.DependencyProperty;

    /// <summary>
    /// This class only stores the ItemsControl reference and never reads it. Any use of For happens
    /// in the template or in code outside this class.
    /// </summary>
    public static readonly DependencyProperty ForProperty = DependencyProperty.Register(
        nameof(For), typeof(ItemsControl), typeof(CareStateBlock), new PropertyMetadata(propertyChangedCallback: null));

    public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register(
        nameof(ActionText), typeof(string), typeof(CareStateBlock), new PropertyMetadata(string.Empty, OnActionTextChanged));

    private static readonly DependencyPropertyKey HasActionKey =
        DependencyProperty.RegisterReadOnly(nameof(HasAction), typeof(bool), typeof(CareStateBlock), new PropertyMetadata(false));

    public static readonly DependencyProperty HasActionProperty = HasActionKey.DependencyProperty;

    /// <summary>
    /// ActionCommand has no callback, and HasAction depends on ActionText alone. A block with
    /// action text but a null command still reports HasAction as true.
    /// </summary>
    public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
        nameof(ActionCommand), typeof(ICommand), typeof(CareStateBlock), new PropertyMetadata(propertyChangedCallback: null));

    static CareStateBlock() => DefaultStyleKeyProperty.OverrideMetadata(typeof(CareStateBlock), new FrameworkPropertyMetadata(typeof(CareStateBlock)));

    public StateKind Kind { get => (StateKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public bool HasDetail => (bool)GetValue(HasDetailProperty);
    public ItemsControl? For { get => (ItemsControl?)GetValue(ForProperty); set => SetValue(ForProperty, value); }
    public string ActionText { get => (string)GetValue(ActionTextProperty); set => SetValue(ActionTextProperty, value); }
    public bool HasAction => (bool)GetValue(HasActionProperty);
    public ICommand? ActionCommand { get => (ICommand?)GetValue(ActionCommandProperty); set => SetValue(ActionCommandProperty, value); }

    private static void OnDetailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CareStateBlock)d).SetValue(HasDetailKey, !string.IsNullOrWhiteSpace(e.NewValue as string));

    /// <summary>
    /// Example: ActionText = "Retry" sets HasAction to true. An empty or whitespace ActionText sets
    /// it to false, whatever ActionCommand holds.
    /// </summary>
    private static void OnActionTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CareStateBlock)d).SetValue(HasActionKey, !string.IsNullOrWhiteSpace(e.NewValue as string));
}

/// <summary>
/// A keyboard-shortcut reminder beside an action.
/// </summary>
public sealed class KeyHint : Control
{
    /// <summary>
    /// KeyHint carries text only and has no Tone property, unlike the banner and badge.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(KeyHint), new PropertyMetadata(string.Empty, OnTextChanged));

    private static readonly DependencyPropertyKey HasTextKey =
        DependencyProperty.RegisterReadOnly(nameof(HasText), typeof(bool), typeof(KeyHint), new PropertyMetadata(false));

    public static readonly DependencyProperty HasTextProperty = HasTextKey.DependencyProperty;

    static KeyHint() => DefaultStyleKeyProperty.OverrideMetadata(typeof(KeyHint), new FrameworkPropertyMetadata(typeof(KeyHint)));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool HasText => (bool)GetValue(HasTextProperty);

    /// <summary>
    /// No cast is needed here, because SetValue with a DependencyPropertyKey is defined on
    /// DependencyObject itself.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        d.SetValue(HasTextKey, !string.IsNullOrWhiteSpace(e.NewValue as string));
}
