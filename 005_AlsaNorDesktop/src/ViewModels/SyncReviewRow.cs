namespace AlsaNor.Desktop.ViewModels
{
    /// <summary>One review line, ready to show.</summary>
    public sealed record SyncReviewRow(string WhenAr, string WhatAr, string DetailAr, string ValueAr, string StateAr);
}
