/*
 * Scans the collection in order and returns the first recent sale whose SaleId equals the given
 * id, or null when none does.
 */
using System;

namespace AlsaNor.Desktop.ViewModels;

internal static class RecentSaleDisplayExtensions
{
    public static RecentSaleDisplay? FirstOrDefaultById(
        this System.Collections.ObjectModel.ObservableCollection<RecentSaleDisplay> sales,
        Guid saleId)
    {
        foreach (RecentSaleDisplay sale in sales)
        {
            if (sale.SaleId == saleId)
            {
                return sale;
            }
        }

        return null;
    }
}
