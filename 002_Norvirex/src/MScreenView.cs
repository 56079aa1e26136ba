/*
 * Builds the page control for a route: each kind maps to its own page, and every page receives the
 * tab id. Routes that need an argument get a default when it is missing or fall back to the
 * placeholder page, and kinds not listed also get the placeholder.
 */
using Avalonia.Controls;

namespace Norvirex;

/// <summary>
/// Holds no state; Make is a pure mapping from route to a new control.
/// </summary>
public static class MScreenView
{
    /// <summary>The screen for a route.</summary>
    public static Control Make(MScreen screen, System.Guid tab)
    {
        // A missing argument is handled by kind: doc and client fall back to the placeholder,
        // editor opens the client wizard, wtype gets "none", market gets "all", and an unknown or
        // missing addon key opens a store add-on, with "shopify" used when the key is null.
        // reports with "export" opens the export page; any other argument, null included, goes to
        // the reports page.
        return screen.Kind switch
        {
            "lobby" => new MLobby(tab),
            "docs" => new MDocsList(drafts: false, tab: tab),
            "drafts" => new MDocsList(drafts: true, tab: tab),
            "doc" => screen.Arg is not null ? new MDocPage(screen.Arg, tab) : MNotBuilt.Make(screen, tab),
            "wclient" => new MWizClient(tab),
            "wtype" => new MWizType(screen.Arg ?? "none", tab),
            "editor" => screen.Arg is null ? new MWizClient(tab) /* a draft must have a client first */ : new MEditor(screen.Arg, tab),
            "clients" => new MClientsList(tab),
            "client" => screen.Arg is not null ? new MClientPage(screen.Arg, tab) : MNotBuilt.Make(screen, tab),
            "allocheck" => new MAllocCheck(tab),
            "items" => new MItems(tab),
            "receipts" => new MReceipts(tab),
            "suppliers" => new MSuppliers(tab),
            "classes" => new MClasses(tab),
            "due" => new MDue(tab),
            "expenses" => new MExpenses(tab),
            "received" => new MReceived(tab),
            "folder" => new MFolder(tab),
            "reports" => screen.Arg == "export" ? new MExport(tab) : new MReports(screen.Arg, tab),
            "vat" => new MVat(tab),
            "search" => new MSearch(screen.Arg ?? "", tab),
            "cash" => new MCash(tab),
            "settings" => new MBusinessSettings(tab),
            "appsettings" => new MAppSettings(tab),
            "users" => new MUsers(tab),
            "docsettings" => new MDocSettings(tab),
            "acctsettings" => new MAcctSettings(tab),
            "names" => new MNames(tab),
            "nameform" => new MNameForm(screen.Arg ?? "", tab),
            "itaconnect" => new MItaConnect(tab),
            "importer" => new MImport(tab),
            "payroll" => new MPayroll(tab),
            "yearend" => new MYearEnd(tab),
            "payrollMonth" => new MPayrollMonth(screen.Arg ?? "", tab),
            "rentals" => new MRentals(tab),
            "rental" => new MRental(screen.Arg ?? "", tab),
            "rentalForm" => new MRentalForm(screen.Arg ?? "", tab),
            "rentalBuilding" => new MRentalBuilding(screen.Arg ?? "", tab),
            "cases" => new MCases(tab),
            "lcase" => new MCase(screen.Arg ?? "", tab),
            "caseForm" => new MCaseForm(screen.Arg ?? "", tab),
            "caseTrust" => new MCaseTrust(tab),
            // The marketplace, and each add-on inside it; any other add-on opens as a store add-on.
            "market" => new MMarket(screen.Arg ?? "all", tab),
            "addon" => screen.Arg switch
            {
                "gdrive" => new MDriveAddon(tab),
                "ai" => new MAIConnect(tab),
                "api" => new MApiKeys(tab),
                "cpa" => new MCpaMine(tab),
                "zap" => new MZapAddon(tab),
                _ => new MStoreAddon(screen.Arg ?? "shopify", tab),
            },
            _ => MNotBuilt.Make(screen, tab),
        };
    }
}
