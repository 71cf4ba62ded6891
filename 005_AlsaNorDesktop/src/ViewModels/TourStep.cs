namespace AlsaNor.Desktop.ViewModels;

/// <summary>One stop of the first-run walk — a heading, a sentence, and where it leads.</summary>
public sealed record TourStep(string TitleAr, string BodyAr, string Destination);
