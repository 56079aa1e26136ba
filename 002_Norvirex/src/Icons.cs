namespace Norvirex;

/// <summary>
/// The app's icons on the 24 grid. No artwork ships, so each is a plain placeholder shape: line
/// icons stroked, the Bx set and the Solid ones filled. The check, the chevrons and the cross
/// follow the marks drawn elsewhere (MPickBox's tick, ExpenseIcons, MDeskTable, CaptionButtons).
/// </summary>
public static class Icons
{
    static IconDef L(params string[] paths) => new(1.8, paths);
    static IconDef F(string fill) => new(0, [], [fill], solid: true);

    public static readonly IconDef AddOns = L("M4 4h7v7H4zM13 13h7v7h-7zM16.5 4v7M13 7.5h7M4 13h7v7H4z");
    public static readonly IconDef Bank = L("M3 9l9-5 9 5zM5 9v9M9.7 9v9M14.3 9v9M19 9v9M3 20h18");
    public static readonly IconDef Bell = L("M6 16v-5a6 6 0 0 1 12 0v5l2 2H4zM10 21h4");
    public static readonly IconDef Bolt = L("M13 3L5 14h6l-1 7 8-11h-6z");
    public static readonly IconDef Box = L("M4 7l8-4 8 4v10l-8 4-8-4zM4 7l8 4 8-4M12 11v10");
    public static readonly IconDef Briefcase = L("M3 8h18v11H3zM9 8V5h6v3M3 13h18");
    public static readonly IconDef Building = L("M5 21V3h10v18M15 9h4v12M3 21h18M8 7h4M8 11h4M8 15h4");
    public static readonly IconDef Calculator = L("M6 3h12v18H6zM9 6h6v4H9zM9 14h6M9 17h6");
    public static readonly IconDef Calendar = L("M4 6h16v14H4zM4 10h16M8 3v4M16 3v4");
    public static readonly IconDef Camera = L("M3 8h4l2-3h6l2 3h4v11H3zM12 16a3 3 0 1 0 0-6 3 3 0 0 0 0 6z");
    public static readonly IconDef Chart = L("M4 20h16M7 16v-5M12 16V7M17 16v-8");
    public static readonly IconDef Check = L("M5.6 12.4l4.6 4.6 8.2-9.7");
    public static readonly IconDef Chevron = L("M6 9l6 6 6-6");
    public static readonly IconDef ChevronForward = ExpenseIcons.Forward;
    public static readonly IconDef Client = L("M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM4 21a8 8 0 0 1 16 0");
    public static readonly IconDef Clock = L("M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM12 7v5l3 2");
    public static readonly IconDef Close = L("M6 6l12 12M18 6L6 18");
    public static readonly IconDef Copy = L("M8 8h12v12H8zM16 8V4H4v12h4");
    public static readonly IconDef DocCancel = L("M6 3h8l4 4v14H6zM10 11l4 4M14 11l-4 4");
    public static readonly IconDef DocFile = L("M6 3h8l4 4v14H6zM14 3v4h4M9 13h6M9 17h6");
    public static readonly IconDef DocPlus = L("M6 3h8l4 4v14H6zM12 10v7M8.5 13.5h7");
    public static readonly IconDef Docs = L("M8 3h7l4 4v11H8zM5 7v14h10");
    public static readonly IconDef Download = L("M12 4v11M7 10l5 5 5-5M5 20h14");
    public static readonly IconDef Edit = L("M4 20l1-4L16 5l3 3L8 19zM14 7l3 3");
    public static readonly IconDef Eye = L("M2 12q10-12 20 0q-10 12-20 0zM12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z");
    public static readonly IconDef Folder = L("M3 6h6l2 2h10v11H3z");
    public static readonly IconDef Gear = L("M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM12 2v4M12 18v4M2 12h4M18 12h4M5 5l3 3M16 16l3 3M5 19l3-3M16 8l3-3");
    public static readonly IconDef Hash = L("M10 4L8 20M16 4l-2 16M5 9h15M4 15h15");
    public static readonly IconDef Home = L("M3 11l9-8 9 8M5 9v12h14V9");
    public static readonly IconDef ItemLines = L("M9 6h11M9 12h11M9 18h11M4 6h1M4 12h1M4 18h1");
    public static readonly IconDef Key = L("M8 16a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM12 12h9M18 12v3M21 12v3");
    public static readonly IconDef Ledger = L("M5 4h14v16H5zM9 4v16M12 9h4M12 13h4");
    public static readonly IconDef Lock = L("M5 11h14v10H5zM8 11V8a4 4 0 0 1 8 0v3");
    public static readonly IconDef Mail = L("M3 5h18v14H3zM3 5l9 8 9-8");
    public static readonly IconDef MailBack = L("M9 14l-5-4 5-4M4 10h11a5 5 0 0 1 0 10h-3");
    public static readonly IconDef Opened = L("M3 10l9-6 9 6v10H3zM3 10l9 6 9-6");
    public static readonly IconDef Payroll = L("M3 6h18v12H3zM12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z");
    public static readonly IconDef People = L("M9 11a3.5 3.5 0 1 0 0-7 3.5 3.5 0 0 0 0 7zM2 20a7 7 0 0 1 14 0M16 4a3.5 3.5 0 0 1 0 7M18 14a7 7 0 0 1 4 6");
    public static readonly IconDef Percent = L("M19 5L5 19M7 9a2 2 0 1 0 0-4 2 2 0 0 0 0 4zM17 19a2 2 0 1 0 0-4 2 2 0 0 0 0 4z");
    public static readonly IconDef Play = L("M8 5v14l11-7z");
    public static readonly IconDef PlaySolid = F("M8 5v14l11-7z");
    public static readonly IconDef Plus = L("M12 5v14M5 12h14");
    public static readonly IconDef QuoteNo = L("M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM9 9l6 6M15 9l-6 6");
    public static readonly IconDef QuoteYes = L("M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM8 12l3 3 5-6");
    public static readonly IconDef Receipt = L("M6 3h12v18l-3-2-3 2-3-2-3 2zM9 8h6M9 12h6");
    public static readonly IconDef Scale = L("M12 3v17M8 20h8M5 7h14M5 7l-3 7h6zM19 7l-3 7h6z");
    public static readonly IconDef Search = L("M11 18a7 7 0 1 0 0-14 7 7 0 0 0 0 14zM16 16l5 5");
    public static readonly IconDef Send = L("M21 3L3 11l7 3 3 7zM10 14L21 3");
    public static readonly IconDef Share = L("M12 3v12M7 8l5-5 5 5M5 13v8h14v-8");
    public static readonly IconDef Sliders = L("M4 7h16M4 17h16M9 4v6M15 14v6");
    public static readonly IconDef StopSolid = F("M6 6h12v12H6z");
    public static readonly IconDef SuggestDoc = L("M6 3h8l4 4v14H6zM12 16a2.5 2.5 0 1 0 0-5 2.5 2.5 0 0 0 0 5z");
    public static readonly IconDef Swap = L("M7 4L3 8l4 4M3 8h14M17 12l4 4-4 4M21 16H7");
    public static readonly IconDef TitleCases = L("M4 4h12l4 4v12H4zM8 12h8M8 16h5");
    public static readonly IconDef Trash = L("M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13");
    public static readonly IconDef Truck = L("M2 6h12v10H2zM14 10h4l3 3v3h-7M6 19a2 2 0 1 0 0-4 2 2 0 0 0 0 4zM17 19a2 2 0 1 0 0-4 2 2 0 0 0 0 4z");
    public static readonly IconDef Upload = L("M12 16V4M7 9l5-5 5 5M5 20h14");
    public static readonly IconDef Wallet = L("M3 6h18v14H3zM15 11h6v4h-6z");
    public static readonly IconDef WhatsApp = L("M12 21a9 9 0 1 0-7.8-4.5L3 21l4.5-1.2A9 9 0 0 0 12 21z");

    // the filled set: an even-odd inner shape cuts a hole
    public static readonly IconDef BxBag = F("M5 8h14l-1 13H6zM9 8V6a3 3 0 0 1 6 0v2h-2V6a1 1 0 0 0-2 0v2z");
    public static readonly IconDef BxBank = F("M12 2l10 6H2zM4 10h16v9H4zM2 20h20v2H2z");
    public static readonly IconDef BxBook = F("M5 3h12a2 2 0 0 1 2 2v16H7a2 2 0 0 1-2-2z");
    public static readonly IconDef BxCal = F("M3 5h18v16H3zM7 2h2v4H7zM15 2h2v4h-2z");
    public static readonly IconDef BxCalc = F("M5 2h14v20H5zM8 5v4h8V5z");
    public static readonly IconDef BxChart = F("M3 13h4v8H3zM10 8h4v13h-4zM17 3h4v18h-4z");
    public static readonly IconDef BxCloud = F("M7 19a5 5 0 0 1-.5-10A6 6 0 0 1 18 9.5a4.5 4.5 0 0 1-.5 9.5z");
    public static readonly IconDef BxDoc = F("M5 2h9l5 5v15H5z");
    public static readonly IconDef BxDoor = F("M5 2h14v20H5zM14 11h2v2h-2z");
    public static readonly IconDef BxDownload = F("M10 3h4v8h4l-6 7-6-7h4zM4 19h16v2H4z");
    public static readonly IconDef BxExt = F("M14 3h7v7zM4 6h7v2H6v10h10v-5h2v7H4z");
    public static readonly IconDef BxEye = F("M2 12q10-12 20 0q-10 12-20 0zM12 9a3 3 0 1 0 0 6 3 3 0 0 0 0-6z");
    public static readonly IconDef BxFolder = F("M2 5h8l2 2h10v13H2z");
    public static readonly IconDef BxGov = F("M12 2l10 5v2H2V7zM4 10h3v8H4zM10.5 10h3v8h-3zM17 10h3v8h-3zM2 19h20v3H2z");
    public static readonly IconDef BxHash = F("M4 4h16v16H4zM8 9h8v2H8zM8 13h8v2H8z");
    public static readonly IconDef BxLink = F("M2 9h9v6H2zM13 9h9v6h-9z");
    public static readonly IconDef BxMinus = F("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM7 11h10v2H7z");
    public static readonly IconDef BxPercent = F("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM15 7.6L16.4 9 9 16.4 7.6 15z");
    public static readonly IconDef BxPin = F("M12 2a7 7 0 0 0-7 7c0 5 7 13 7 13s7-8 7-13a7 7 0 0 0-7-7zM12 6.5a2.5 2.5 0 1 0 0 5 2.5 2.5 0 0 0 0-5z");
    public static readonly IconDef BxReceipt = F("M5 2h14v20l-3.5-2-3.5 2-3.5-2L5 22zM8 7v2h8V7zM8 11v2h8v-2z");
    public static readonly IconDef BxRefresh = F("M12 4a8 8 0 1 0 8 8h-2a6 6 0 1 1-6-6zM12 1l5 4-5 4z");
    public static readonly IconDef BxSave = F("M4 3h13l4 4v14H4zM7 5v5h9V5zM7 14h10v5H7z");
    public static readonly IconDef BxStore = F("M3 3h18l1 6H2zM4 10h16v11H4zM10 14h4v7h-4z");
    public static readonly IconDef BxSwap = F("M7 3L2 8l5 5V9h10V7H7zM17 11v4H7v2h10v4l5-5z");
    public static readonly IconDef BxTree = F("M9 2h6v5H9zM2 16h6v6H2zM16 16h6v6h-6zM11 7h2v3h7v6h-2v-4H6v4H4v-6h7z");
    public static readonly IconDef BxWallet = F("M3 5h16v3h2v12H3zM15 12h4v3h-4z");
}
