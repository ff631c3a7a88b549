/*
 * A Blazor page that asks the automation service for three chart images for a picked date and
 * time, reads them back with Emgu CV template matching and Tesseract OCR, and overlays the results
 * on the QMDJ image as absolutely positioned labels. The Plot button runs GenerateAutomated. That
 * method clears every per-run field with resetLabels and fetches the images. On a pool thread it
 * then runs calcBazi, calcZhiShiMen and calcQMDJ in that order, because calcQMDJ reads the
 * pillars, the raw day stem and the duty door that the first two store. calcQMDJ matches doors,
 * gods, stars and stems in each palace, tags stems with pillars and walks the secret stems. It
 * then sets the grave, punishment, void and push-out flags, which BuildChartLabels turns into red,
 * struck-through or X-marked text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Drawing;


namespace ObriVan.Components.Pages;
/// <summary>
/// Serves the page at the root path. The nested attribute class at the end of the class gives it
/// interactive server rendering, so the picker bindings and the Plot handler run on the server
/// circuit.
/// </summary>
[Route("/")]
[Home.InteractiveServerRenderModeAttribute]
public class Home : ComponentBase
{
    /// <summary>
    /// Supplies AutoGenerateChart. Its tuple result gives the three image sources for the page and
    /// the three byte arrays that the analysis steps decode.
    /// </summary>
    [Inject] private ObriVan.Services.AutomationService AutoService { get; set; }
    [Inject] private IJSRuntime JS { get; set; }

    /// <summary>
    /// Picker state. OnInitialized replaces these initial values with the server's current local
    /// date and time. selZone has no picker, so 8 is passed to AutoGenerateChart on every run.
    /// </summary>
    private int selYear = 2026, selMonth = 2, selDay = 8, selHour = 9, selZone = 8;
    private int selMin;
    /// <summary>
    /// Sources of the three img elements. BuildRenderTree draws the QMDJ overlay only while
    /// chartQMDJ is non-empty, and resetLabels empties all three at the start of each run and again
    /// after a failure.
    /// </summary>
    private string chartQMDJ = "";
    private string chartBazi = "";
    private string detailsBazi = "";

    /// <summary>
    /// Branch names drawn around the QMDJ image by BuildChartLabels. Nothing in this class
    /// reassigns them, so they always render as this fixed text.
    /// </summary>
    private string lblDWu = "午";
    private string lblDWei = "未";
    private string lblDShen = "申";
    private string lblDYou = "酉";
    private string lblDXu = "戌";
    private string lblDHai = "亥";
    private string lblDZi = "子";
    private string lblDChou = "丑";
    private string lblDYin = "寅";
    private string lblDMao = "卯";
    private string lblDChen = "辰";
    private string lblDSi = "巳";
    /// <summary>
    /// Stem names used as the text of the grave and punishment markers. Whether a marker shows red
    /// or struck-through grey depends on its flag, not on this text.
    /// </summary>
    private string lblTXin = "辛";
    private string lblTYi = "乙";
    private string lblTGui = "癸";
    private string lblTJi = "己";
    private string lblTBing = "丙";
    private string lblTDing = "丁";
    private string lblTGeng = "庚";
    private string lblTWu = "戊";
    private string lblTRen = "壬";
    /// <summary>
    /// Text placed beside the punishment marker in palaces 9, 2, 8, 3 and 4. Each placement follows
    /// its own flag.
    /// </summary>
    private string lbl6punish = "六邢";
    private bool is6punishStruck = true;

    /// <summary>
    /// Grave texts for doors and stars. Each one is drawn by AddStrikeLabel in palace 2, 4, 6 or 8,
    /// next to the flag that calcQMDJ sets from that palace's matched door or star index.
    /// </summary>
    private string lblInGrave = "入墓";
    private string lblDoorShangMenGrave = "伤门入墓";
    private string lblDoorDuMenGrave = "杜门入墓";
    private string lblDoorJingMenGrave = "景门入墓";
    private string lblDoorJing1MenGrave = "惊门入墓";
    private string lblDoorKaiMenGrave = "开门入墓";
    private string lblDoorSiMenGrave = "死门入墓";
    private string lblDoorShengMenGrave = "生门入墓";
    private string lblDoorXiuMenGrave = "休门入墓";

    private string lblStarTianChongGrave = "天冲入墓";
    private string lblStarTianFuGrave = "天辅入墓";
    private string lblStarTianYingGrave = "天英入墓";
    private string lblStarTianZhuGrave = "天柱入墓";
    private string lblStarTianXinGrave = "天心入墓";
    private string lblStarTianQinGrave = "天禽入墓";
    private string lblStarTianRenGrave = "天任入墓";
    private string lblStarTianPengGrave = "天蓬入墓";

    /// <summary>
    /// Texts of the two summary rows in the middle of the chart: star, door, god and stem, then the
    /// 伏吟 or 反吟 total, which is set when any of the four components is set.
    /// </summary>
    private string lblXing = "星";
    private string lblMen = "门";
    private string lblShen = "神";
    private string lblGan = "干";
    private string lblFuYin = "伏吟";
    private string lblFanYin = "反吟";

    /// <summary>
    /// Number lists drawn next to the branch labels in the stem-label style. They are constant
    /// text; no code in this class reads or changes them.
    /// </summary>
    private string lblChenNumbers = "2,3,4,5";
    private string lblWuNumbers = "2,3,7,9";
    private string lblShenNumbers = "2,5,8,10";
    private string lblYouNumbers = "2,4,7,9";
    private string lblXuNumbers = "1,4,6,9";
    private string lblYinNumbers = "5,7,8,10";
    private string lblMaoNumbers = "3,4,8";
    private string lblZiNumbers = "1,6";

    /// <summary>
    /// A true flag renders its marker with the activate class (red, no line), and false renders it
    /// with the strike class (grey, line-through). So true means the condition is present, despite
    /// the name. resetLabels overwrites these initializers before the first render. calcQMDJ then
    /// sets them from the matched stems, doors and stars.
    /// </summary>
    private bool	isGrave2Struck		= true;
	private bool	isGrave2YiStruck	= true;
	private bool	isGrave2GuiStruck	= true;
	private bool	isGrave2ShangMenStruck   = true;
	private bool	isGrave4Struck		= true;
	private bool	isGrave4RenStruck	= true;
	private bool	isGrave4XinStruck	= true;
	private bool	isGrave6Struck		= true;
	private bool	isGrave6BingStruck	= true;
	private bool	isGrave6WuStruck	= true;
	private bool	isGrave6YiStruck	= true;
	private bool	isGrave8Struck		= true;
	private bool	isGrave8DingStruck	= true;
	private bool	isGrave8GengStruck	= true;
	private bool	isGrave8JiStruck	= true;
	private bool	isGrave4ShengMenStruck   = true;
	private bool	isGrave4SiMenStruck   = true;
	private bool	isGrave4TianQinStruck   = true;
	private bool	isGrave4TianRenStruck   = true;
	private bool	isGrave4TianPengStruck   = true;
	private bool	isGrave4XiuMenStruck   = true;
	private bool	isGrave8TianXinStruck   = true;
	private bool	isGrave8JingMenStruck   = true;
	private bool	isGrave8KaiMenStruck   = true;
	private bool	isGrave8TianZhuStruck   = true;
	private bool 	isGrave2DuMenStruck  = true;
	private bool	isGrave2TianChongStruck  = true;
	private bool	isGrave2TianFuStruck  = true;
	private bool	isGrave6JingMenStruck  = true;
	private bool	isGrave6TianYingStruck  = true;

	/// <summary>
	/// Punishment flags, rendered the same way (true is red). calcQMDJ sets the palace flag when
	/// any listed stem is present, and sets the stem flag for the particular stem it found.
	/// </summary>
	private bool	isPunish2Struck		= true;
	private bool	isPunish2JiStruck	= true;
	private bool	isPunish3Struck		= true;
	private bool	isPunish3WuStruck	= true;
	private bool	isPunish4Struck		= true;
	private bool	isPunish4GuiStruck	= true;
	private bool	isPunish4RenStruck	= true;
	private bool	isPunish8Struck		= true;
	private bool	isPunish8GengStruck	= true;
	private bool	isPunish9Struck		= true;
	private bool	isPunish9XinStruck	= true;

	/// <summary>
	/// The four component flags of each row come from fixed palace checks in calcQMDJ.
	/// isFuYinStruck and isFanYinStruck are set when any component of their row is set.
	/// </summary>
	private bool	isDoorFanyinStruck	= true;
	private bool	isDoorFuyinStruck	= true;
	private bool	isFanYinStruck		= true;
	private bool	isFuYinStruck		= true;
	private bool	isGodFanyinStruck	= true;
	private bool	isStarFanyinStruck	= true;
	private bool	isStemFanyinStruck	= true;
	private bool	isGodFuyinStruck	= true;
    private bool	isStarFuyinStruck	= true;
	private bool	isStemFuyinStruck	= true;

    /// <summary>
    /// Twelve-phase strength text of the Tian Qin stem in each palace. There is no palace 5 field
    /// and displayStrengthOnStem has no case 5, so a result for the centre palace has nowhere to
    /// go.
    /// </summary>
    private string lblTQStem1 = "临官";
    private string lblTQStem2 = "临官";
    private string lblTQStem3 = "临官";
    private string lblTQStem4 = "临官";
    private string lblTQStem6 = "临官";
    private string lblTQStem7 = "临官";
    private string lblTQStem8 = "临官";
    private string lblTQStem9 = "临官";

    /// <summary>
    /// Pillar tags for the Tian Qin stem. displayBaziParamsOnStem appends to these with +=, so
    /// resetLabels must clear them before each run; otherwise tags from the previous chart would
    /// pile up.
    /// </summary>
    private string lblTQStemMsg1 = "太岁";
    private string lblTQStemMsg2 = "太岁";
    private string lblTQStemMsg3 = "太岁";
    private string lblTQStemMsg4 = "太岁";
    private string lblTQStemMsg6 = "太岁";
    private string lblTQStemMsg7 = "太岁";
    private string lblTQStemMsg8 = "太岁";
    private string lblTQStemMsg9 = "太岁";

    /// <summary>
    /// Strength text of each palace's upper stem, written by displayStrengthOnStem from
    /// stemStrength through strengthText.
    /// </summary>
    private string lblUpperStem1= "临官";
    private string lblUpperStem2= "临官";
    private string lblUpperStem3= "临官";
    private string lblUpperStem4= "临官";
    private string lblUpperStem6= "临官";
    private string lblUpperStem7= "临官";
    private string lblUpperStem8= "临官";
    private string lblUpperStem9= "临官";

    /// <summary>
    /// Pillar tags for the upper stem, appended the same way as the Tian Qin tags. The lower stem
    /// gets a strength text but no tags.
    /// </summary>
    private string lblUpperStemMsg1= "太岁";
    private string lblUpperStemMsg2= "太岁";
    private string lblUpperStemMsg3= "太岁";
    private string lblUpperStemMsg4= "太岁";
    private string lblUpperStemMsg6= "太岁";
    private string lblUpperStemMsg7= "太岁";
    private string lblUpperStemMsg8= "太岁";
    private string lblUpperStemMsg9= "太岁";

    /// <summary>
    /// Strength text of each palace's lower stem, matched in the star_locations rectangle of
    /// calcQMDJ.
    /// </summary>
    private string lblLowerStem1= "临官";
    private string lblLowerStem2= "临官";
    private string lblLowerStem3= "临官";
    private string lblLowerStem4= "临官";
    private string lblLowerStem6= "临官";
    private string lblLowerStem7= "临官";
    private string lblLowerStem8= "临官";
    private string lblLowerStem9= "临官";

    /// <summary>
    /// Secret-stem text, keyed by palaces 1 to 9 without 5. BuildChartLabels reads each of the
    /// eight keys through the indexer, so every key must exist. resetLabels recreates the
    /// dictionary with the same keys.
    /// </summary>
    private Dictionary<int, string> lblSecretStem = new ()
    {{1,""},{2,""},{3,""},{4,""},{6,""},{7,""},{8,""},{9,""}};
    /// <summary>
    /// Secret-stem text shown beside the Tian Qin stem. DisplaySecretStems writes only the entry at
    /// TianQinPalace, using the secret stem that its walk gives palace 5.
    /// </summary>
    private Dictionary<int, string> lblSecretTQStem = new()
    {{1,""},{2,""},{3,""},{4,""},{6,""},{7,""},{8,""},{9,""}};

    /// <summary>
    /// Void markers (〇) per palace, set by the day-void switch in calcQMDJ. A void on the horse
    /// palace also stops the push-out chain for that horse.
    /// </summary>
    private bool IsEmpty1Visible = true;
    private bool IsEmpty2Visible = true;
    private bool IsEmpty3Visible = true;
    private bool IsEmpty4Visible = true;
    private bool IsEmpty6Visible = true;
    private bool IsEmpty7Visible = true;
    private bool IsEmpty8Visible = true;
    private bool IsEmpty9Visible = true;

    /// <summary>
    /// Push-out marks. A true flag draws a blue X over the matching stem marker. Every link of the
    /// chain in calcQMDJ requires the earlier flags to be false, so at most one of these is set per
    /// run.
    /// </summary>
    private bool IsPushOutGrave4Xin = true;
    private bool IsPushOutGrave4Ren = true;

    private bool IsPushOutGrave6Yi = true;
    private bool IsPushOutGrave6Bing = true;
    private bool IsPushOutGrave6Wu = true;

    private bool IsPushOutGrave2Yi = true;
    private bool IsPushOutGrave2Gui = true;

    private bool IsPushOutGrave8Ding = true;
    private bool IsPushOutGrave8Ji = true;
    private bool IsPushOutGrave8Geng = true;

    private bool IsPushOutPunish4Ren = true;
    private bool IsPushOutPunish4Gui = true;
    private bool IsPushOutPunish2Ji = true;
    private bool IsPushOutPunish8Geng = true;

    /// <summary>
    /// Shows a red frame and lblHourDayMessage over the bazi image. ShowHourDayRect sets it when
    /// calcBazi finds a qualifying pairing of hour stem and day stem.
    /// </summary>
    private bool ShowRectOnHourDayPillar = true;
    private string lblHourDayMessage = "天显时格";

    /// <summary>
    /// STRONG or WEAK per palace, derived from the month branch. displayPalaceStrength writes only
    /// some palaces for a given month; the rest keep the empty text that resetLabels gave them.
    /// </summary>
    private string lblPalaceStrength1 = "STRONG";
    private string lblPalaceStrength2 = "STRONG";
    private string lblPalaceStrength3 = "STRONG";
    private string lblPalaceStrength4 = "STRONG";
    private string lblPalaceStrength6 = "STRONG";
    private string lblPalaceStrength7 = "STRONG";
    private string lblPalaceStrength8 = "STRONG";
    private string lblPalaceStrength9 = "STRONG";

    /// <summary>
    /// Set before the first await in GenerateAutomated and cleared in its finally block, so the
    /// overlay shows for the whole run, including runs that fail.
    /// </summary>
    private bool isPlotting = false; // To control the loading spinner

    private bool isBusy = false;
    /// <summary>
    /// Shown as an alert when non-empty. It also carries failure between the analysis steps:
    /// calcBazi and calcZhiShiMen set it, and GenerateAutomated skips calcQMDJ once it is set.
    /// </summary>
    private string ErrorMessage = "";

    /// <summary>
    /// Matching results for one palace, built fresh in each pass of calcQMDJ's palace loop. Each
    /// index is the 1-based file number of the best-scoring template: doors and stars 1–9 (the main
    /// loops skip 5), gods 1–8, stems 1–10.
    /// </summary>
    public struct PalaceParameters
    {
        public int door;
        public int god;
        public int star;
        public int stemUpper;
        public int stemLower;
        public bool isTianQing;
        /// <summary>
        /// Set only when isTianQing is true; otherwise it stays 0. No stem check compares against
        /// 0, so tianQingStem tests are false in palaces without Tian Qin.
        /// </summary>
        public int tianQingStem;
        /// <summary>
        /// True when the horse template scores above 0.8 anywhere in the palace rectangle.
        /// </summary>
        public bool isHorse;
        public int secretstem;
        /// <summary>
        /// Checked only for palaces 2, 4, 6 and 8, inside a fixed square. When set on the horse
        /// palace, it blocks the push-out chain.
        /// </summary>
        public bool isEmptyHorse;
        public bool isEmpty;

    }
    
    /// <summary>
    /// Pillar indices from calcBazi: stems 1–10 and branches 1–12, each the best-scoring template.
    /// A day, month or year stem that matched 1 is replaced by JiaActualStem of its branch.
    /// hourUpper keeps 1; its substitute goes into jiaziHour, which DisplayHourStemBaziParam sets
    /// when a palace stem matches it.
    /// </summary>
    public struct BaziParameters
    {
        public int hourUpper;
        public int hourLower;
        public int dayUpper;
        public int dayLower;
        public int monthUpper;
        public int monthLower;
        public int yearUpper;
        public int yearLower;
        public int jiaziHour;
    }
    
    /// <summary>
    /// SameSecret is true when the stem is present both as a visible stem and through a secret
    /// stem. The TQ variant is true when that secret route is Tian Qin's. The push-out chain uses
    /// them so that a stem that reaches the palace only as a secret stem is not pushed out.
    /// </summary>
    private bool isGrave2YiSameSecret = false;
    private bool isGrave2YiSameSecretTQ = false;
    private bool isGrave2GuiSameSecret = false;
    private bool isGrave2GuiSameSecretTQ = false;
    private bool isGrave4XinSameSecret = false;
    private bool isGrave4XinSameSecretTQ = false;
    private bool isGrave4RenSameSecret = false;
    private bool isGrave4RenSameSecretTQ = false;
    private bool isGrave6BingSameSecret = false;
    private bool isGrave6BingSameSecretTQ = false;
    private bool isGrave6WuSameSecret = false;
    private bool isGrave6WuSameSecretTQ = false;
    private bool isGrave6YiSameSecret = false;
    private bool isGrave6YiSameSecretTQ = false;
    private bool isGrave8DingSameSecret = false;
    private bool isGrave8DingSameSecretTQ = false;
    private bool isGrave8GengSameSecret = false;
    private bool isGrave8GengSameSecretTQ = false;
    private bool isGrave8JiSameSecret = false;
    private bool isGrave8JiSameSecretTQ = false;

    private bool isPunish2JiSameSecret = false;
    private bool isPunish2JiSameSecretTQ = false;
    private bool isPunish4GuiSameSecret = false;
    private bool isPunish4GuiSameSecretTQ = false;
    private bool isPunish4RenSameSecret = false;
    private bool isPunish4RenSameSecretTQ = false;
    private bool isPunish8GengSameSecret = false;
    private bool isPunish8GengSameSecretTQ = false;


    /// <summary>
    /// resetLabels does not clear this. A successful calcBazi overwrites every pillar. jiaziHour
    /// changes only when DisplayHourStemBaziParam finds a match.
    /// </summary>
    public BaziParameters baziParams;
    /// <summary>The day stem as calcBazi matched it, before the substitution for stem 1.</summary>
    private int dayStem;
    /// <summary>
    /// Per-run chart anchors, zeroed by resetLabels. ZhiFuPalace is the palace whose god matched
    /// template 1. ZhiShiDoor is the door index read by OCR, and ZhiShiDoorPalace the palace that
    /// holds that door. TianQinPalace is where the Tian Qin star was found. TianQinSecretStem is
    /// the secret stem that the walk gave palace 5.
    /// </summary>
    private int ZhiFuPalace = 0, ZhiFuStar = 0, ZhiShiDoor = 0, ZhiShiDoorPalace = 0, TianQinPalace = 0, TianQinSecretStem = 0;

    private const string PickerRowStyle = "display: flex !important; flex-direction: row !important; flex-wrap: nowrap; gap: 20px;";
    private const string PickerFieldStyle = "display: flex !important; align-items: center !important; gap: 8px;";
    /// <summary>
    /// Indexed by month minus 1, so option value 1 is shown as Jan and 12 as Dec.
    /// </summary>
    private static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>
    /// Markup added first in the render tree while isPlotting is true. Its fixed position and high
    /// z-index cover the whole page.
    /// </summary>
    private const string LoadingOverlay =
        "<div class=\"loading-overlay\"><div class=\"spinner-qmdj\"></div>\r\n        <h4 class=\"mt-3\">Getting Chart...</h4>\r\n        <p>Calculating and plotting</p></div>";

    /// <summary>
    /// Emitted at the end of the render tree. The activate and strike classes both set color with
    /// !important, which overrides the dimgrey inline colour that AddStrikeLabel writes. qmdj-frame
    /// styles the bazi rectangle, and loading-overlay with spinner-qmdj styles the busy overlay.
    /// </summary>
    private const string ChartStyles = """
    <style>
        .qmdj-label {
            
            background-color: transparent; /* Semi-transparent bg */
            padding: 2px 5px;
            border-radius: 3px;
            pointer-events: none; /* Allows clicking "through" the label if needed */
            font-size: 18px;
            text-align: center;
            white-space: nowrap;
            z-index: 10; /* Ensures labels stay on top of the image */
        }
        .pushoutX
        {
            font-family: Arial, sans-serif;
            font-size: 22px;
            font-weight: bold;
        }

        .stem-label {
            background-color: transparent; /* Semi-transparent bg */
            padding: 2px 5px;
            border-radius: 3px;
            pointer-events: none; /* Allows clicking "through" the label if needed */
            font-size: 13px;
            white-space: nowrap;
            z-index: 10; /* Ensures labels stay on top of the image */
        }

        .stemstrength-label {
            font-family: Arial, sans-serif;
            background-color: transparent; /* Semi-transparent bg */
            padding: 2px 5px;
            border-radius: 3px;
            pointer-events: none; /* Allows clicking "through" the label if needed */
            font-size: 10px;
            white-space: nowrap;
            z-index: 10; /* Ensures labels stay on top of the image */
        }

        .strike {
        text-decoration: line-through;
        text-decoration-color: dimgrey; /* You can make the line a different color */
        text-decoration-thickness: 2px;
        color: dimgrey !important;
        }

        .activate {
        text-decoration: none;
        text-decoration-thickness: 2px;
        color: red !important;
        }

        .qmdj-frame {
        position: absolute;
        border: 3px solid red;     /* The "Frame" */
        background-color: transparent; 
        pointer-events: none;      /* Makes it "Ghost-like" for mouse clicks */
        z-index: 100;              /* Ensures it stays on top of labels */
    }

        .punishment-label {
            background-color: rgba(255, 255, 255, 0.7); /* Semi-transparent bg */
            padding: 2px 5px;
            border-radius: 3px;
            pointer-events: none; /* Allows clicking "through" the label if needed */
            font-size: 18px;
            white-space: nowrap;
            z-index: 10; /* Ensures labels stay on top of the image */
        }
        .hidden { display: none; }
        .visible { display: block; }

        .loading-overlay {
        position: fixed;
        top: 0;
        left: 0;
        width: 100vw;
        height: 100vh;
        background-color: rgba(0, 0, 0, 0.6); /* Dimmed background */
        display: flex;
        flex-direction: column;
        justify-content: center;
        align-items: center;
        z-index: 9999; /* Higher than everything else */
        color: white;
    }

    .spinner-qmdj {
        width: 3rem;
        height: 3rem;
        border: 5px solid #f3f3f3;
        border-top: 5px solid #3498db; /* Blue color */
        border-radius: 50%;
        animation: spin 1s linear infinite;
    }

    @keyframes spin {
        0% { transform: rotate(0deg); }
        100% { transform: rotate(360deg); }
    }
    </style>
    """;

    /// <summary>
    /// Builds the page by hand. Sequence numbers are literals that rise in document order. Each
    /// helper uses a block of consecutive numbers from its start value: OpenPickerField seven,
    /// AddLabel four, AddOption three. The call sites leave gaps so that no two blocks overlap,
    /// which lets Blazor's diff match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Added before everything else. The await on Task.Yield in GenerateAutomated is what lets
        // this frame reach the browser before the long work starts.
        if (isPlotting)
            builder.AddMarkupContent(0, LoadingOverlay);

        // Date and time pickers
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "qmdj-picker-container");
        builder.AddAttribute(3, "style", "text-align: left; padding: 10px;");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", PickerRowStyle + " margin-bottom: 15px;");

        // OpenPickerField leaves the field div and its select open. The binding has to come next,
        // because attributes must be added before the select's first child. The options follow,
        // and the two CloseElement calls close the select and then the div.
        OpenPickerField(builder, 6, "Year", "85px", selYear);
        // On change, the binder converts the selected option value to an int and passes it to the
        // lambda. The lambda stores it in the field that the next Plot reads.
        AddIntBinding(builder, 13, value => selYear = value, selYear);
        // Options created in a loop share one sequence number, which Blazor allows for repeated
        // frames. The year range is 1924 to 2064.
        for (int year = 1924; year <= 2064; year++)
            AddOption(builder, 14, year, year.ToString());
        builder.CloseElement();
        builder.CloseElement();

        OpenPickerField(builder, 18, "Month", "80px", selMonth);
        AddIntBinding(builder, 25, value => selMonth = value, selMonth);
        // Option values are the month numbers, shown with their three-letter names from
        // MonthNames.
        for (int month = 1; month <= 12; month++)
            AddOption(builder, 26, month.ToString(), MonthNames[month - 1]);
        builder.CloseElement();
        builder.CloseElement();

        OpenPickerField(builder, 74, "Day", "65px", selDay);
        AddIntBinding(builder, 81, value => selDay = value, selDay);
        for (int day = 1; day <= 31; day++)
            AddOption(builder, 82, day, day.ToString());
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "style", PickerRowStyle);

        OpenPickerField(builder, 88, "Hour", "65px", selHour);
        AddIntBinding(builder, 95, value => selHour = value, selHour);
        // Hours and minutes are shown with two digits, so 9 displays as 09.
        for (int hour = 0; hour <= 23; hour++)
            AddOption(builder, 96, hour, hour.ToString("D2"));
        builder.CloseElement();
        builder.CloseElement();

        OpenPickerField(builder, 100, "Min", "65px", selMin);
        AddIntBinding(builder, 107, value => selMin = value, selMin);
        for (int minute = 0; minute <= 59; minute++)
            AddOption(builder, 108, minute, minute.ToString("D2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Plot button
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "d-flex justify-content-center mt-5 mb-3");
        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "class", "btn btn-primary");
        builder.AddAttribute(116, "style", "width: 150px; padding: 5px;");
        // GenerateAutomated returns a Task, so Blazor renders once when the handler first yields
        // and again when it completes.
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAutomated));
        builder.AddContent(118, "Plot Chart");
        builder.CloseElement();
        builder.CloseElement();

        // Charts
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "row mt-4");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "col-12");
        builder.AddMarkupContent(124, "<h4>SOLREVIO QMDJ Chart</h4>");

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "qmdj-main-container");
        builder.AddAttribute(127, "style", "display: flex; flex-direction: row; align-items: flex-start; gap: 20px; background-color: #f8f9fa; padding: 20px; overflow-x: auto;");

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "chart-wrapper");
        // The wrapper has position: relative and 110 px padding. Every label coordinate in
        // BuildChartLabels is therefore measured from the wrapper's corner, not the image's, and
        // markers with small left values sit in the left padding.
        builder.AddAttribute(130, "style", "position: relative; flex: 0 0 auto; padding: 110px; border: 1px solid #dee2e6; background-color: white;");
        builder.OpenElement(131, "img");
        builder.AddAttribute(132, "src", chartQMDJ);
        builder.AddAttribute(133, "style", "display: block; max-width: 100%; border: 1px solid #ccc;");
        builder.CloseElement();
        // Labels are skipped until a run has set chartQMDJ. resetLabels empties it, so no stale
        // labels appear during a run or after a failure.
        if (!string.IsNullOrEmpty(chartQMDJ))
            BuildChartLabels(builder);
        builder.CloseElement();

        // Right-hand column that stacks the bazi image with its frame above the details image.
        builder.OpenElement(783, "div");
        builder.AddAttribute(784, "style", "display: flex; flex-direction: column; gap: 20px; align-items: flex-start;");

        builder.OpenElement(785, "div");
        builder.AddAttribute(786, "class", "chart-wrapper");
        builder.AddAttribute(787, "style", "position: relative; flex: 0 0 auto; padding: 30px 10px 10px 10px; border: 1px solid #dee2e6; background-color: white;");
        builder.OpenElement(788, "img");
        builder.AddAttribute(789, "src", chartBazi);
        builder.AddAttribute(790, "style", "display: block; width: 470px; border: 1px solid #ccc;");
        builder.CloseElement();
        // The frame's left of 10 and top of 30 match the wrapper's left and top padding, which
        // places it at the bazi image's upper-left corner.
        if (ShowRectOnHourDayPillar)
        {
            AddBranchLabel(builder, 791, 67, 4, lblHourDayMessage);
            builder.AddMarkupContent(795, "<div class=\"qmdj-frame\" style=\"left: 10px; top: 30px; width: 200px; height: 128px;\"></div>");
        }
        builder.CloseElement();

        builder.OpenElement(797, "div");
        builder.AddAttribute(798, "class", "chart-wrapper");
        builder.AddAttribute(799, "style", "position: relative; flex: 0 0 auto; padding: 10px 10px 10px 10px; border: 1px solid #dee2e6; background-color: white;");
        builder.OpenElement(800, "img");
        builder.AddAttribute(801, "src", detailsBazi);
        builder.AddAttribute(802, "style", "display: block; width: 294px; border: 1px solid #ccc;");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The alert shows a message set by calcBazi, by calcZhiShiMen or by the catch in
        // GenerateAutomated.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(803, "div");
            builder.AddAttribute(804, "class", "alert alert-danger");
            builder.AddContent(805, ErrorMessage);
            builder.CloseElement();
        }

        builder.AddMarkupContent(806, ChartStyles);
    }

    /// <summary>
    /// Places every marker of the QMDJ overlay at fixed pixel offsets inside the chart wrapper.
    /// Each marker pairs text with a flag: AddStrikeLabel chooses red or struck-through grey, and
    /// push-out and void marks are added only when their own flag is set. The outer palace blocks
    /// further down share one layout, shifted per palace, and palace 5 has no block.
    /// </summary>
    private void BuildChartLabels(RenderTreeBuilder builder)
    {
        // 午 / palace 9 markers
        AddBranchLabel(builder, 134, 368, 58, lblDWu);
        AddStemLabel(builder, 139, 388, 66, lblWuNumbers);
        AddStrikeLabel(builder, 144, isPunish9XinStruck, 352, 86, lblTXin);
        // Palace 9 has only the 辛 punishment marker, and no horse case in calcQMDJ pushes anything
        // out of palace 9, so it has no X.
        AddStrikeLabel(builder, 149, isPunish9Struck, 376, 86, lbl6punish);

        // 未 申 / palace 2 markers
        AddBranchLabel(builder, 153, 550, 80, lblDWei);
        // Palace 2 holds the 乙 and 癸 grave markers, the 己 punishment, and the door and star graves
        // listed below them.
        AddBranchLabel(builder, 157, 650, 106, lblDShen);
        AddStemLabel(builder, 162, 670, 88, lblShenNumbers);
        AddStrikeLabel(builder, 166, isGrave2YiStruck, 653, 134, lblTYi);
        // The X is placed one pixel right of and below its marker's corner so that it covers the
        // character.
        if (IsPushOutGrave2Yi)
            AddPushOutMark(builder, 170, 654, 135);
        AddStrikeLabel(builder, 171, isGrave2GuiStruck, 673, 134, lblTGui);
        if (IsPushOutGrave2Gui)
            AddPushOutMark(builder, 175, 674, 135);
        AddStrikeLabel(builder, 176, isGrave2Struck, 692, 134, lblInGrave);
        // The 己 marker and its 六邢 text both follow isPunish2JiStruck.
        AddStrikeLabel(builder, 181, isPunish2JiStruck, 673, 154, lblTJi);
        AddStrikeLabel(builder, 186, isPunish2JiStruck, 692, 154, lbl6punish);
        if (IsPushOutPunish2Ji)
            AddPushOutMark(builder, 190, 674, 155);
        // Door and star grave texts stack downward 20 px apart. calcQMDJ sets each from one door
        // or star index in palace 2.
        AddStrikeLabel(builder, 191, isGrave2ShangMenStruck, 657, 174, lblDoorShangMenGrave);
        AddStrikeLabel(builder, 196, isGrave2DuMenStruck, 657, 194, lblDoorDuMenGrave);
        AddStrikeLabel(builder, 201, isGrave2TianChongStruck, 657, 214, lblStarTianChongGrave);
        AddStrikeLabel(builder, 206, isGrave2TianFuStruck, 657, 234, lblStarTianFuGrave);

        // 酉
        AddBranchLabel(builder, 210, 650, 310, lblDYou);
        AddStemLabel(builder, 215, 676, 314, lblYouNumbers);

        // 戌 / palace 6 markers
        AddBranchLabel(builder, 219, 650, 510, lblDXu);
        AddStemLabel(builder, 224, 656, 720, lblXuNumbers);
        // Palace 6 holds three grave stems, each with its own X, then the door and star graves
        // below.
        AddStrikeLabel(builder, 228, isGrave6YiStruck, 653, 536, lblTYi);
        if (IsPushOutGrave6Yi)
            AddPushOutMark(builder, 232, 654, 537);
        AddStrikeLabel(builder, 233, isGrave6BingStruck, 673, 536, lblTBing);
        if (IsPushOutGrave6Bing)
            AddPushOutMark(builder, 237, 674, 537);
        AddStrikeLabel(builder, 238, isGrave6WuStruck, 693, 536, lblTWu);
        if (IsPushOutGrave6Wu)
            AddPushOutMark(builder, 242, 694, 537);
        AddStrikeLabel(builder, 243, isGrave6Struck, 713, 536, lblInGrave);
        AddStrikeLabel(builder, 248, isGrave6JingMenStruck, 677, 556, lblDoorJingMenGrave);
        AddStrikeLabel(builder, 253, isGrave6TianYingStruck, 677, 576, lblStarTianYingGrave);

        // 亥 子 丑
        AddBranchLabel(builder, 257, 550, 710, lblDHai);
        // The 子 branch is the only one of these three with a number list beside it.
        AddBranchLabel(builder, 261, 370, 710, lblDZi);
        AddStemLabel(builder, 266, 340, 720, lblZiNumbers);
        AddBranchLabel(builder, 270, 186, 710, lblDChou);

        // 寅 / palace 8 markers
        AddBranchLabel(builder, 274, 80, 510, lblDYin);
        AddStemLabel(builder, 279, 56, 720, lblYinNumbers);
        // The palace 8 markers start at left 0, inside the wrapper's padding. Both 庚 markers,
        // grave and punishment, can carry an X.
        AddStrikeLabel(builder, 283, isGrave8DingStruck, 0, 536, lblTDing);
        if (IsPushOutGrave8Ding)
            AddPushOutMark(builder, 287, 1, 537);
        AddStrikeLabel(builder, 288, isGrave8JiStruck, 20, 536, lblTJi);
        if (IsPushOutGrave8Ji)
            AddPushOutMark(builder, 292, 21, 537);
        AddStrikeLabel(builder, 293, isGrave8GengStruck, 40, 536, lblTGeng);
        if (IsPushOutGrave8Geng)
            AddPushOutMark(builder, 297, 41, 537);
        AddStrikeLabel(builder, 298, isGrave8Struck, 60, 536, lblInGrave);
        AddStrikeLabel(builder, 303, isPunish8GengStruck, 40, 556, lblTGeng);
        if (IsPushOutPunish8Geng)
            AddPushOutMark(builder, 307, 41, 557);
        AddStrikeLabel(builder, 308, isPunish8Struck, 60, 556, lbl6punish);
        // The door and star graves of palace 8 stack downward from y 576.
        AddStrikeLabel(builder, 313, isGrave8KaiMenStruck, 24, 576, lblDoorKaiMenGrave);
        AddStrikeLabel(builder, 318, isGrave8JingMenStruck, 24, 596, lblDoorJing1MenGrave);
        AddStrikeLabel(builder, 323, isGrave8TianXinStruck, 24, 616, lblStarTianXinGrave);
        AddStrikeLabel(builder, 328, isGrave8TianZhuStruck, 24, 636, lblStarTianZhuGrave);

        // 卯 / palace 3 markers
        AddBranchLabel(builder, 332, 80, 310, lblDMao);
        AddStemLabel(builder, 337, 44, 314, lblMaoNumbers);
        // Palace 3 has only the 戊 punishment and no push-out mark.
        AddStrikeLabel(builder, 341, isPunish3WuStruck, 39, 336, lblTWu);
        AddStrikeLabel(builder, 346, isPunish3Struck, 59, 336, lbl6punish);

        // 辰 / palace 4 markers
        AddBranchLabel(builder, 350, 80, 106, lblDChen);
        AddStemLabel(builder, 355, 44, 86, lblChenNumbers);
        // Palace 4 holds the 辛 and 壬 grave stems, the 壬 and 癸 punishment stems, and six door or
        // star graves.
        AddStrikeLabel(builder, 359, isGrave4XinStruck, 19, 132, lblTXin);
        if (IsPushOutGrave4Xin)
            AddPushOutMark(builder, 363, 20, 134);
        AddStrikeLabel(builder, 364, isGrave4RenStruck, 39, 132, lblTRen);
        if (IsPushOutGrave4Ren)
            AddPushOutMark(builder, 368, 40, 136);
        AddStrikeLabel(builder, 369, isGrave4Struck, 59, 132, lblInGrave);
        AddStrikeLabel(builder, 374, isPunish4RenStruck, 19, 152, lblTRen);
        if (IsPushOutPunish4Ren)
            AddPushOutMark(builder, 378, 20, 153);
        AddStrikeLabel(builder, 379, isPunish4GuiStruck, 39, 153, lblTGui);
        if (IsPushOutPunish4Gui)
            AddPushOutMark(builder, 383, 40, 153);
        AddStrikeLabel(builder, 384, isPunish4Struck, 59, 152, lbl6punish);
        // The door and star graves of palace 4 stack downward 20 px apart from y 172.
        AddStrikeLabel(builder, 389, isGrave4XiuMenStruck, 23, 172, lblDoorXiuMenGrave);
        AddStrikeLabel(builder, 394, isGrave4ShengMenStruck, 23, 192, lblDoorShengMenGrave);
        AddStrikeLabel(builder, 399, isGrave4SiMenStruck, 23, 212, lblDoorSiMenGrave);
        AddStrikeLabel(builder, 404, isGrave4TianPengStruck, 23, 232, lblStarTianPengGrave);
        AddStrikeLabel(builder, 409, isGrave4TianRenStruck, 23, 252, lblStarTianRenGrave);
        AddStrikeLabel(builder, 414, isGrave4TianQinStruck, 23, 272, lblStarTianQinGrave);

        // 巳
        AddBranchLabel(builder, 418, 186, 80, lblDSi);

        // 伏吟 / 反吟
        AddStrikeLabel(builder, 422, isStarFuyinStruck, 317, 344, lblXing);
        AddStrikeLabel(builder, 427, isDoorFuyinStruck, 337, 344, lblMen);
        AddStrikeLabel(builder, 432, isGodFuyinStruck, 357, 344, lblShen);
        AddStrikeLabel(builder, 437, isStemFuyinStruck, 377, 344, lblGan);
        // The 伏吟 total and, on the row below, the 反吟 total turn red when any of the four markers
        // to their left is red.
        AddStrikeLabel(builder, 442, isFuYinStruck, 397, 344, lblFuYin);
        AddStrikeLabel(builder, 446, isStarFanyinStruck, 317, 364, lblXing);
        AddStrikeLabel(builder, 451, isDoorFanyinStruck, 337, 364, lblMen);
        AddStrikeLabel(builder, 456, isGodFanyinStruck, 357, 364, lblShen);
        AddStrikeLabel(builder, 461, isStemFanyinStruck, 377, 364, lblGan);
        AddStrikeLabel(builder, 466, isFanYinStruck, 397, 364, lblFanYin);

        // Palace 9
        AddStemLabel(builder, 470, 442, 208, lblUpperStem9);
        // Layout of one outer palace: upper-stem strength at y 208, lower-stem strength at y 278,
        // pillar tags above, the Tian Qin stem and its tags to the left, secret stems between
        // them, and the palace strength. Each palace block repeats this with shifted coordinates.
        AddStemLabel(builder, 475, 442, 278, lblLowerStem9);
        AddStrengthLabel(builder, 480, 426, 162, lblUpperStemMsg9);
        AddStemLabel(builder, 485, 330, 208, lblTQStem9);
        AddStrengthLabel(builder, 490, 310, 162, lblTQStemMsg9);
        // The secret-stem dictionaries are read by key, so the key for this palace must exist even
        // when its text is empty.
        AddStrengthLabel(builder, 495, 330, 180, lblSecretTQStem[9]);
        AddStrengthLabel(builder, 500, 450, 180, lblSecretStem[9]);
        // The void mark shows only when the day-void switch in calcQMDJ chose this palace.
        if (IsEmpty9Visible)
            AddEmptyMark(builder, 504, 437, 111);
        AddStrengthLabel(builder, 505, 355, 166, lblPalaceStrength9);

        // Palace 2
        AddStemLabel(builder, 509, 624, 208, lblUpperStem2);
        AddStemLabel(builder, 514, 624, 278, lblLowerStem2);
        AddStrengthLabel(builder, 519, 604, 162, lblUpperStemMsg2);
        AddStemLabel(builder, 524, 508, 208, lblTQStem2);
        AddStrengthLabel(builder, 529, 488, 162, lblTQStemMsg2);
        AddStrengthLabel(builder, 534, 512, 180, lblSecretTQStem[2]);
        AddStrengthLabel(builder, 539, 631, 180, lblSecretStem[2]);
        if (IsEmpty2Visible)
            AddEmptyMark(builder, 543, 617, 112);
        AddStrengthLabel(builder, 544, 537, 166, lblPalaceStrength2);

        // Palace 7
        AddStemLabel(builder, 548, 624, 408, lblUpperStem7);
        AddStemLabel(builder, 553, 624, 478, lblLowerStem7);
        AddStrengthLabel(builder, 558, 604, 362, lblUpperStemMsg7);
        AddStemLabel(builder, 563, 508, 408, lblTQStem7);
        AddStrengthLabel(builder, 568, 488, 362, lblTQStemMsg7);
        AddStrengthLabel(builder, 573, 512, 380, lblSecretTQStem[7]);
        AddStrengthLabel(builder, 578, 631, 380, lblSecretStem[7]);
        if (IsEmpty7Visible)
            AddEmptyMark(builder, 582, 617, 313);
        AddStrengthLabel(builder, 583, 537, 368, lblPalaceStrength7);

        // Palace 6
        AddStemLabel(builder, 587, 624, 608, lblUpperStem6);
        AddStemLabel(builder, 592, 624, 678, lblLowerStem6);
        AddStrengthLabel(builder, 597, 604, 562, lblUpperStemMsg6);
        AddStemLabel(builder, 602, 508, 608, lblTQStem6);
        AddStrengthLabel(builder, 607, 488, 562, lblTQStemMsg6);
        AddStrengthLabel(builder, 612, 512, 580, lblSecretTQStem[6]);
        AddStrengthLabel(builder, 617, 631, 580, lblSecretStem[6]);
        if (IsEmpty6Visible)
            AddEmptyMark(builder, 621, 617, 513);
        AddStrengthLabel(builder, 622, 538, 570, lblPalaceStrength6);

        // Palace 1
        AddStemLabel(builder, 626, 442, 608, lblUpperStem1);
        AddStemLabel(builder, 631, 442, 678, lblLowerStem1);
        AddStrengthLabel(builder, 636, 426, 562, lblUpperStemMsg1);
        AddStemLabel(builder, 641, 330, 608, lblTQStem1);
        AddStrengthLabel(builder, 646, 310, 562, lblTQStemMsg1);
        AddStrengthLabel(builder, 651, 330, 580, lblSecretTQStem[1]);
        AddStrengthLabel(builder, 656, 450, 580, lblSecretStem[1]);
        if (IsEmpty1Visible)
            AddEmptyMark(builder, 660, 438, 513);
        AddStrengthLabel(builder, 661, 355, 570, lblPalaceStrength1);

        // Palace 8
        AddStemLabel(builder, 665, 266, 608, lblUpperStem8);
        AddStemLabel(builder, 670, 266, 678, lblLowerStem8);
        AddStrengthLabel(builder, 675, 240, 562, lblUpperStemMsg8);
        AddStemLabel(builder, 680, 144, 608, lblTQStem8);
        AddStrengthLabel(builder, 685, 124, 562, lblTQStemMsg8);
        AddStrengthLabel(builder, 690, 144, 580, lblSecretTQStem[8]);
        AddStrengthLabel(builder, 695, 270, 580, lblSecretStem[8]);
        if (IsEmpty8Visible)
            AddEmptyMark(builder, 699, 255, 513);
        AddStrengthLabel(builder, 700, 174, 570, lblPalaceStrength8);

        // Palace 3
        AddStemLabel(builder, 704, 266, 408, lblUpperStem3);
        AddStemLabel(builder, 709, 266, 478, lblLowerStem3);
        AddStrengthLabel(builder, 714, 240, 362, lblUpperStemMsg3);
        AddStemLabel(builder, 719, 144, 408, lblTQStem3);
        AddStrengthLabel(builder, 724, 124, 362, lblTQStemMsg3);
        AddStrengthLabel(builder, 729, 144, 380, lblSecretTQStem[3]);
        AddStrengthLabel(builder, 734, 270, 380, lblSecretStem[3]);
        if (IsEmpty3Visible)
            AddEmptyMark(builder, 738, 256, 313);
        AddStrengthLabel(builder, 739, 174, 368, lblPalaceStrength3);

        // Palace 4
        AddStemLabel(builder, 743, 266, 208, lblUpperStem4);
        AddStemLabel(builder, 748, 266, 278, lblLowerStem4);
        AddStrengthLabel(builder, 753, 240, 162, lblUpperStemMsg4);
        AddStemLabel(builder, 758, 144, 208, lblTQStem4);
        AddStrengthLabel(builder, 763, 124, 162, lblTQStemMsg4);
        AddStrengthLabel(builder, 768, 144, 180, lblSecretTQStem[4]);
        AddStrengthLabel(builder, 773, 270, 180, lblSecretStem[4]);
        if (IsEmpty4Visible)
            AddEmptyMark(builder, 777, 256, 111);
        AddStrengthLabel(builder, 778, 174, 166, lblPalaceStrength4);
    }

    /// <summary>
    /// Opens a labelled field div and its select, and leaves both open; the caller adds the binding
    /// and the options, then closes both. Uses sequence through sequence + 6. The value attribute
    /// is formatted with BindConverter so the current selection shows on each render.
    /// </summary>
    private static void OpenPickerField(RenderTreeBuilder builder, int sequence, string label, string width, int value)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "style", PickerFieldStyle);
        builder.AddMarkupContent(sequence + 2, $"<label style=\"font-size: 13px; font-weight: bold; white-space: nowrap;\">{label}</label>");
        builder.OpenElement(sequence + 3, "select");
        builder.AddAttribute(sequence + 4, "class", "form-select form-select-sm");
        builder.AddAttribute(sequence + 5, "style", $"width: {width} !important;");
        builder.AddAttribute(sequence + 6, "value", BindConverter.FormatValue(value));
    }

    /// <summary>
    /// Adds the change handler to the open select. SetUpdatesAttributeName tells Blazor that this
    /// handler updates the value attribute, so the rendered value and the browser's selection stay
    /// in step after a change.
    /// </summary>
    private void AddIntBinding(RenderTreeBuilder builder, int sequence, Action<int> setter, int value)
    {
        builder.AddAttribute(sequence, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Adds one option using sequence through sequence + 2. The value may be an int or a string;
    /// either renders as attribute text.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, object value, string text)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Inline style shared by all text labels: absolute position in pixels relative to the wrapper,
    /// bold text, in the given colour.
    /// </summary>
    private static string PositionStyle(int left, int top, string color) =>
        $"position: absolute; left: {left}px; top: {top}px; color: {color}; font-weight: bold;";

    /// <summary>
    /// Renders one positioned div with text, using sequence through sequence + 3.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string cssClass, int left, int top, string color, string text)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, "style", PositionStyle(left, top, color));
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    private static void AddBranchLabel(RenderTreeBuilder builder, int sequence, int left, int top, string text) =>
        AddLabel(builder, sequence, "qmdj-label", left, top, "red", text);

    private static void AddStemLabel(RenderTreeBuilder builder, int sequence, int left, int top, string text) =>
        AddLabel(builder, sequence, "stem-label", left, top, "red", text);

    private static void AddStrengthLabel(RenderTreeBuilder builder, int sequence, int left, int top, string text) =>
        AddLabel(builder, sequence, "stemstrength-label", left, top, "red", text);

    /// <summary>
    /// isActive true gives the activate class and false the strike class. Both override the dimgrey
    /// inline colour with their own !important colour, so an active marker is red and an inactive
    /// one is grey and struck through.
    /// </summary>
    private static void AddStrikeLabel(RenderTreeBuilder builder, int sequence, bool isActive, int left, int top, string text) =>
        AddLabel(builder, sequence, "qmdj-label " + (isActive ? "activate" : "strike"), left, top, "dimgrey", text);

    /// <summary>
    /// Adds a blue X as raw markup with one sequence number. Callers place it just after the marker
    /// it covers.
    /// </summary>
    private static void AddPushOutMark(RenderTreeBuilder builder, int sequence, int left, int top) =>
        builder.AddMarkupContent(sequence, $"<div class=\"qmdj-label pushoutX\" style=\"position: absolute; left: {left}px; top: {top}px; color: blue; font-style: normal;\">X</div>");

    /// <summary>
    /// Adds the void marker 〇 as raw markup with one sequence number.
    /// </summary>
    private static void AddEmptyMark(RenderTreeBuilder builder, int sequence, int left, int top) =>
        builder.AddMarkupContent(sequence, $"<div class=\"qmdj-label empty-marker\" style=\"position: absolute; left: {left}px; top: {top}px; color: black; font-style: normal;\">〇</div>");

    /// <summary>
    /// Clears every per-run result so that a new chart does not inherit tags, flags or images from
    /// the last one. It is called from OnInitialized, at the start of each GenerateAutomated and in
    /// that method's catch. It does not clear baziParams or dayStem.
    /// </summary>
    private void resetLabels()
    {
        ZhiFuPalace = 0;
        ZhiFuStar = 0;
        ZhiShiDoor = 0;
        ZhiShiDoorPalace = 0;
        TianQinPalace = 0;
        TianQinSecretStem = 0;

        // Clearing ErrorMessage lets a new run start without the previous alert. The analysis
        // steps set it again if they fail.
        ErrorMessage = "";
        chartQMDJ = "";
        chartBazi = "";
        detailsBazi = "";

        is6punishStruck = false;

		isGrave2Struck = false;
		isGrave2YiStruck = false;
        isGrave2YiSameSecret = false;
        isGrave2YiSameSecretTQ = false;

		isGrave2GuiStruck = false;
        isGrave2GuiSameSecret = false;
        isGrave2GuiSameSecretTQ = false;
    
        isGrave2ShangMenStruck = false;

		isGrave4Struck = false;
		isGrave4RenStruck = false;
        isGrave4RenSameSecret = false;
        isGrave4RenSameSecretTQ = false;

		isGrave4XinStruck = false;
        isGrave4XinSameSecret = false;
        isGrave4XinSameSecretTQ = false;

		isGrave6Struck = false;
		isGrave6BingStruck = false;
        isGrave6BingSameSecret = false;
        isGrave6BingSameSecretTQ = false;

		isGrave6WuStruck = false;
        isGrave6WuSameSecret = false;
        isGrave6WuSameSecretTQ = false;

		isGrave6YiStruck = false;
        isGrave6YiSameSecret = false;
        isGrave6YiSameSecretTQ = false;

		isGrave8Struck = false;
		isGrave8DingStruck = false;
        isGrave8DingSameSecret = false;
        isGrave8DingSameSecretTQ = false;

		isGrave8GengStruck = false;
        isGrave8GengSameSecret = false;
        isGrave8GengSameSecretTQ = false;

		isGrave8JiStruck = false;
        isGrave8JiSameSecret = false;
        isGrave8JiSameSecretTQ = false;

        isGrave4ShengMenStruck = false;

        isGrave4SiMenStruck = false;

        isGrave4TianQinStruck = false;

        isGrave4TianRenStruck = false;

        isGrave4TianPengStruck = false;

        isGrave4XiuMenStruck = false;

        isGrave8TianXinStruck = false;

        isGrave8JingMenStruck = false;
        
        isGrave8KaiMenStruck = false;

        isGrave8TianZhuStruck = false;

        isGrave2DuMenStruck = false;

        isGrave2TianChongStruck = false;

        isGrave2TianFuStruck = false;

        isGrave6JingMenStruck = false;

        isGrave6TianYingStruck = false;

		isPunish2Struck = false;
		isPunish2JiStruck = false;
        isPunish2JiSameSecret = false;
        isPunish2JiSameSecretTQ = false;

		isPunish3Struck = false;
		isPunish3WuStruck = false;

		isPunish4Struck = false;
		isPunish4GuiStruck = false;
        isPunish4GuiSameSecret = false;
        isPunish4GuiSameSecretTQ = false;
	
		isPunish4RenStruck = false;
        isPunish4RenSameSecret = false;
        isPunish4RenSameSecretTQ = false;

		isPunish8Struck = false;
		isPunish8GengStruck = false;
        isPunish8GengSameSecret = false;
        isPunish8GengSameSecretTQ = false;

		isPunish9Struck = false;
		isPunish9XinStruck = false;

		isDoorFanyinStruck = false;
		isDoorFuyinStruck = false;
		isFanYinStruck = false;
		isFuYinStruck = false;
		isGodFanyinStruck = false;
		isStarFanyinStruck = false;
		isStemFanyinStruck = false;
		isGodFuyinStruck = false; 
		isStarFuyinStruck = false;
		isStemFuyinStruck = false;

        lblTQStem1 = "";
        lblTQStem2 = "";
        lblTQStem3 = "";
        lblTQStem4 = "";
        lblTQStem6 = "";
        lblTQStem7 = "";
        lblTQStem8 = "";
        lblTQStem9 = "";

        lblTQStemMsg1 = "";
        lblTQStemMsg2 = "";
        lblTQStemMsg3 = "";
        lblTQStemMsg4 = "";
        lblTQStemMsg6 = "";
        lblTQStemMsg7 = "";
        lblTQStemMsg8 = "";
        lblTQStemMsg9 = "";

        lblUpperStem1= "";
        lblUpperStem2= "";
        lblUpperStem3= "";
        lblUpperStem4= "";
        lblUpperStem6= "";
        lblUpperStem7= "";
        lblUpperStem8= "";
        lblUpperStem9= "";
 
        lblUpperStemMsg1= "";
        lblUpperStemMsg2= "";
        lblUpperStemMsg3= "";
        lblUpperStemMsg4= "";
        lblUpperStemMsg6= "";
        lblUpperStemMsg7= "";
        lblUpperStemMsg8= "";
        lblUpperStemMsg9= "";
   
        lblLowerStem1= "";
        lblLowerStem2= "";
        lblLowerStem3= "";
        lblLowerStem4= "";
        lblLowerStem6= "";
        lblLowerStem7= "";
        lblLowerStem8= "";
        lblLowerStem9= "";
   
        // Recreated with the eight palace keys that BuildChartLabels indexes.
        lblSecretStem = new Dictionary<int, string>()
        {{1,""},{2,""},{3,""},{4,""},{6,""},{7,""},{8,""},{9,""}};
        lblSecretTQStem = new Dictionary<int, string>()
        {{1,""},{2,""},{3,""},{4,""},{6,""},{7,""},{8,""},{9,""}};

        // The void marks stay hidden unless the day-void switch in calcQMDJ turns one on.
        IsEmpty1Visible = false;
        IsEmpty2Visible = false;
        IsEmpty3Visible = false;
        IsEmpty4Visible = false;
        IsEmpty6Visible = false;
        IsEmpty7Visible = false;
        IsEmpty8Visible = false;
        IsEmpty9Visible = false;

        // All push-out marks start false, which the push-out chain relies on: each later test
        // requires the earlier flags to be false.
        IsPushOutGrave4Xin = false;
        IsPushOutGrave4Ren = false;

        IsPushOutGrave6Yi = false;
        IsPushOutGrave6Bing = false;
        IsPushOutGrave6Wu = false;

        IsPushOutGrave2Yi = false;
        IsPushOutGrave2Gui = false;

        IsPushOutGrave8Ding = false;
        IsPushOutGrave8Ji = false;
        IsPushOutGrave8Geng = false;

        IsPushOutPunish4Ren = false;
        IsPushOutPunish4Gui = false;
        IsPushOutPunish2Ji = false;
        IsPushOutPunish8Geng = false;

        ShowRectOnHourDayPillar = false;
        lblHourDayMessage = "天显时格";

        lblHourDayMessage = "";
        // Palaces that displayPalaceStrength does not write for the month keep this empty text.
        lblPalaceStrength1 = "";
        lblPalaceStrength2 = "";
        lblPalaceStrength3 = "";
        lblPalaceStrength4 = "";
        lblPalaceStrength6 = "";
        lblPalaceStrength7 = "";
        lblPalaceStrength8 = "";
        lblPalaceStrength9 = "";
    }

    // When strikethrough is applied, toStruck = true
    // When strikethrough is not applied, toStruck = false
    private void ToggleStrike(bool toStruck)
    {
        toStruck = !toStruck;
    }

    /// <summary>
    /// Runs once before the first render. The reset replaces the initial field values, and the
    /// pickers take the server's current local date and time, because the component runs on the
    /// server.
    /// </summary>
    protected override void OnInitialized()
    {
        resetLabels();
        selYear = DateTime.Now.Year;
        selMonth = DateTime.Now.Month;
        selDay = DateTime.Now.Day;
        selHour = DateTime.Now.Hour;
        selMin = DateTime.Now.Minute;
    }

    /// <summary>
    /// Handler of the Plot button. It clears the last run, shows the overlay, fetches the images
    /// and runs the analysis on a pool thread. On any exception it clears everything again and
    /// shows the message. isPlotting is set before the first await so the overlay is part of the
    /// render Blazor does when the handler yields.
    /// </summary>
    private async Task GenerateAutomated()
    {
        byte[] byteBazi, byteDetailsBazi, byteQMDJ;
        isPlotting = true;
        resetLabels();

        
        await Task.Yield();            // Let Blazor paint the spinner
        await Task.Delay(100); 

        // Capture the page
        try {

            // The service returns the three image sources for the page and the three byte arrays
            // that the analysis decodes, in the order of the deconstruction below.
            var charts = await AutoService.AutoGenerateChart(selYear, selMonth, selDay, selHour, selMin, selZone);
            (chartQMDJ, chartBazi, detailsBazi, byteQMDJ, byteBazi, byteDetailsBazi) = charts;

            // The image matching and OCR run on a pool thread so they do not hold the circuit's
            // synchronisation context. The fields they set are rendered once the handler returns.
            // A bazi or details image that cannot be read leaves its message in ErrorMessage, and
            // calcQMDJ is then not run on pillars or a duty door from an earlier run.
            await Task.Run(() => { 
                // calcBazi has to come first, because calcQMDJ uses baziParams and dayStem for
                // tags, voids and the secret-stem walk. calcZhiShiMen leaves ErrorMessage
                // untouched when its OCR matches, so a failure message from calcBazi survives it.
                calcBazi(byteBazi);
                calcZhiShiMen(byteDetailsBazi);
                // This return leaves only the lambda; the handler then continues to its finally
                // block.
                if (!string.IsNullOrEmpty(ErrorMessage)) return;
                calcQMDJ(byteQMDJ); 
            });
        }
        catch (Exception ex)
        {
            // Handle unexpected errors
            Console.WriteLine("Error generating chart: " + ex.Message);
            // The images and markers of a run that failed part way are all cleared, and the error
            // is shown on the page.
            resetLabels();
            ErrorMessage = "Error generating chart: " + ex.Message;
        }
        finally {
            // Runs on every path, so the overlay disappears when Blazor renders after the handler
            // completes.
            isPlotting = false;
        }
    }
    
    /// <summary>
    /// Reads the four pillars from the bazi image. Each slot is a rectangle on the decoded image.
    /// Every template of the slot's kind is scaled to 0.6 and matched with CcoeffNormed, and the
    /// template with the highest peak wins, so its 1-based file number becomes the stem (1–10) or
    /// branch (1–12). The hour and day stems must score at least 0.9 or the method stops with an
    /// error. Branches and the month and year stems take the best match at any score.
    /// </summary>
    private void calcBazi(byte[] BaziChart)
    {
        Rectangle BaziHourUpperPalace = Rectangle.Empty;
        Rectangle BaziHourLowerPalace = Rectangle.Empty;
        Rectangle BaziDayUpperPalace = Rectangle.Empty;
        Rectangle BaziDayLowerPalace = Rectangle.Empty;
        Rectangle BaziMonthLowerPalace = Rectangle.Empty;
        Rectangle BaziYearUpperPalace = Rectangle.Empty;
        using var matBazi = new Mat();
        CvInvoke.Imdecode(BaziChart, ImreadModes.Color, matBazi);
        
        using var imageBazi = new Emgu.CV.Image<Bgr, Byte>(matBazi);
        
        // The slots are fixed pixel offsets into the image, each a quarter of the image wide and
        // full height. The hour and day branch rectangles start at y 132, below their stems. The
        // month and year rectangles start at y 0, so each pillar's stem and branch are searched in
        // one rectangle.
        BaziHourUpperPalace = new Rectangle(    0, 
                                                0, 
                                                imageBazi.Width / 4, 
                                                imageBazi.Height);
        BaziHourLowerPalace = new Rectangle(    0, 
                                                132, 
                                                imageBazi.Width / 4, 
                                                imageBazi.Height);
        BaziDayUpperPalace = new Rectangle(     110, 
                                                0, 
                                                imageBazi.Width / 4, 
                                                imageBazi.Height);
        BaziDayLowerPalace = new Rectangle(     110, 
                                                132, 
                                                imageBazi.Width / 4, 
                                                imageBazi.Height);
        BaziMonthLowerPalace = new Rectangle(    210, 
                                                0, 
                                                imageBazi.Width / 4, 
                                                imageBazi.Height);
        BaziYearUpperPalace = new Rectangle(    310, 
                                                0, 
                                                imageBazi.Width / 4, 
                                                imageBazi.Height);

        imageBazi.ROI = BaziHourUpperPalace;
        var CanZhi = new Dictionary<int, Image<Bgr, Byte>>();
        
        // Branch templates e1 to e12, read from the Dictionary/Animal folder beside the
        // application.
        string AnimalDictPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary", "Animal");
        
        for (int i = 1; i <= 12; i++)
        {
            // Construct the full path: /Root/Dictionary/Animal/e(i).png
            string filePath = Path.Combine(AnimalDictPath, $"e{i}.png");

            // A missing file is skipped here, but the matching loops index every key from 1 to 12,
            // so a missing template ends the run with a KeyNotFoundException that
            // GenerateAutomated catches and shows.
            if (File.Exists(filePath))
            {
                CanZhi.Add(i, new Emgu.CV.Image<Bgr, Byte>(filePath));
            }
        }

        var TianGanHr = new Dictionary<int, Image<Bgr, Byte>>();

        string NumberDictPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary", "Numeral");

        // Stem templates h1 to h10. The same indexing applies: every key from 1 to 10 is read
        // below.
        for (int i = 1; i <= 10; i++)
        {
            // Construct the full path: /Root/Dictionary/Numeral/h(i).png
            string filePath = Path.Combine(NumberDictPath, $"h{i}.png");

            if (File.Exists(filePath))
            {
                TianGanHr[i] = new Emgu.CV.Image<Bgr, Byte>(filePath);
            }
        }

        var TG = 0;
        var Prob = 0.0;
        // One result Mat is reused for the ten templates; MatchTemplate writes a fresh score map
        // into it each time.
        using (var TGs = new Mat())
        { 
            for (int i=1; i<=10; i++)
            using (var TGsTemp = TianGanHr[i].Resize(0.6, Inter.Cubic))
            { 
                imageBazi.ROI = BaziHourUpperPalace;
                CvInvoke.MatchTemplate(imageBazi, TGsTemp, TGs, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                // maxVal is the best correlation of this template anywhere in the slot. For
                // CcoeffNormed it lies between -1 and 1.
                CvInvoke.MinMaxLoc(TGs, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                // The comparison is strict, so on a tie the lower template number stays. Because
                // Prob starts at 0, a template whose best score is 0 or below is never chosen,
                // which leaves TG at 0.
                if (maxVal > Prob)
                {
                    TG = i;
                    Prob = maxVal;
                }
            }
        }
        
        // A best score under 0.9 means no stem was recognised with enough confidence. The method
        // stops here, so the remaining pillars keep the values they had before; GenerateAutomated
        // then skips calcQMDJ.
        if (Prob < 0.9)
        {
            ErrorMessage = "Bad bazi image.";
            return;
        }
        ErrorMessage = "";

        // hourUpper keeps the raw 1 for a Jia hour. The substitute stem is found later by
        // DisplayHourStemBaziParam and stored in jiaziHour.
        baziParams.hourUpper = TG;
        var DZ = 0;
        // Branch matching has no confidence check; whatever scores best is taken.
        imageBazi.ROI = BaziHourLowerPalace;
        Prob = 0.0;
        for (int i=1; i<=12; i++)
        using (var DZs = CanZhi[i].Resize(0.6, Inter.Cubic))
        { 
            using var tmpImg = new Mat();
            CvInvoke.MatchTemplate(imageBazi, DZs, tmpImg, TemplateMatchingType.CcoeffNormed);

            double minVal = 0, maxVal = 0;
            Point minLoc = new Point();
            Point maxLoc = new Point();

            CvInvoke.MinMaxLoc(tmpImg, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
            if (maxVal > Prob)
            {
                DZ = i;
                Prob = maxVal;
            }
        }
        baziParams.hourLower = DZ;
         
        TG = 0;
        Prob = 0.0;
        // The day stem slot starts 110 px to the right of the hour slot and must also pass the 0.9
        // check below.
        imageBazi.ROI = BaziDayUpperPalace;
        using (var TGs = new Mat())
        { 
            for (int i=1; i<=10; i++)
            using (var TGsTemp = TianGanHr[i].Resize(0.6, Inter.Cubic))
            { 
                CvInvoke.MatchTemplate(imageBazi, TGsTemp, TGs, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                CvInvoke.MinMaxLoc(TGs, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                if (maxVal > Prob)
                {                
                    TG = i;
                    Prob = maxVal;
                }
            }
        }
        
        if (Prob < 0.9)
        {
            ErrorMessage = "Bad bazi image.";
            return;
        }
        ErrorMessage = "";

        baziParams.dayUpper = TG;
        // The day stem is kept as matched, before any substitution for stem 1. The hour-pattern
        // switch below and the day-void switch in calcQMDJ compare against this raw value.
        dayStem = TG;
        DZ = 0;
        imageBazi.ROI = BaziDayLowerPalace;
        Prob = 0.0;
        // Same branch matching as for the hour, in the day rectangle below the day stem.
        for (int i=1; i<=12; i++)
        {
            var imgCZB = CanZhi[i];
            using (var DZs = imgCZB.Resize(0.6f, Inter.Cubic))
            { 
                using var tmpImg = new Mat();
                CvInvoke.MatchTemplate(imageBazi, DZs, tmpImg, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                CvInvoke.MinMaxLoc(tmpImg, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                if (maxVal > Prob)
                {
                    DZ = i;
                    Prob = maxVal;
                }
            }
        }
        baziParams.dayLower = DZ;

        // A Jia day stem is replaced by the stem that JiaActualStem gives for the day branch; for
        // example, day branch 5 gives 9. An even branch gives 0.
        if (baziParams.dayUpper == 1)
            baziParams.dayUpper = JiaActualStem(baziParams.dayLower);

        TG = 0;
        Prob = 0.0;
        // The month stem is matched in the rectangle at x 210 without any confidence check.
        imageBazi.ROI = BaziMonthLowerPalace;
        using (var TGs = new Mat())
        { 
            for (int i=1; i<=10; i++)
            using (var TGsTemp = TianGanHr[i].Resize(0.6f, Inter.Cubic))
            { 
                CvInvoke.MatchTemplate(imageBazi, TGsTemp, TGs, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                CvInvoke.MinMaxLoc(TGs, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                if (maxVal > Prob)
                {                
                    TG = i;
                    Prob = maxVal;
                }
            }
        }
        baziParams.monthUpper = TG;
        DZ = 0;
        Prob = 0.0;
        for (int i=1; i<=12; i++)
        {
            var imgCZB = CanZhi[i];
            using (var DZs = imgCZB.Resize(0.6f, Inter.Cubic))
            { 
                using var tmpImg = new Mat();
                CvInvoke.MatchTemplate(imageBazi, DZs, tmpImg, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                CvInvoke.MinMaxLoc(tmpImg, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                if (maxVal > Prob)
                {
                    DZ = i;
                    Prob = maxVal;
                }
            }
        }
        baziParams.monthLower = DZ;

        // Same Jia substitution as for the day, taken from the month branch.
        if (baziParams.monthUpper == 1)
            baziParams.monthUpper = JiaActualStem(baziParams.monthLower);

        Prob = 0.0;
        TG = 0;
        // The year stem and branch are matched in the rectangle at x 310, again without a
        // confidence check.
        imageBazi.ROI = BaziYearUpperPalace;
 
        using (var TGs = new Mat())
        { 
            for (int i=1; i<=10; i++)
            using (var TGsTemp = TianGanHr[i].Resize(0.6f, Inter.Cubic))
            { 
                CvInvoke.MatchTemplate(imageBazi, TGsTemp, TGs, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                CvInvoke.MinMaxLoc(TGs, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                if (maxVal > Prob)
                {
                    TG = i;
                    Prob = maxVal;
                }
            }
        }
        baziParams.yearUpper = TG;
        Prob = 0.0;
        DZ = 0;
        for (int i=1; i<=12; i++)
        { 
            var imgCZB = CanZhi[i];
            using (var DZs = imgCZB.Resize(0.6f, Inter.Cubic))
            { 
                using var tmpImg = new Mat();
                CvInvoke.MatchTemplate(imageBazi, DZs, tmpImg, TemplateMatchingType.CcoeffNormed);

                double minVal = 0, maxVal = 0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                CvInvoke.MinMaxLoc(tmpImg, ref minVal, ref maxVal, ref minLoc, ref maxLoc);
                if (maxVal > Prob)
                {
                    DZ = i;
                    Prob = maxVal;
                }
            }
        }
        baziParams.yearLower = DZ;
        // Same Jia substitution as for the day, taken from the year branch.
        if (baziParams.yearUpper == 1)
            baziParams.yearUpper = JiaActualStem(baziParams.yearLower);

        // Decides on the hour/day frame from the hour stem and the raw day stem. Hour stem 1
        // always shows the frame with 天显时格. For the other stems, the frame with 七杀 appears when
        // the day stem is in the listed pair; for example, hour stem 2 with day stem 6 or 8. Hour
        // stem 5 lists only day stem 9, and a stem matched as 0 shows nothing.
        switch (baziParams.hourUpper)
        {
            case 1: 
                ShowHourDayRect(jiaHr: true);
                break;
            case 2:
                if (dayStem == 6 || dayStem == 8)
                    ShowHourDayRect();
                break;
            case 3:
                if (dayStem == 7 || dayStem == 9)
                    ShowHourDayRect();
                break;
            case 4:
                if (dayStem == 8 || dayStem == 10)
                    ShowHourDayRect();
                break;
            case 5:
                if (dayStem == 9)
                    ShowHourDayRect();
                break;
            case 6:
                if (dayStem == 10 || dayStem == 2)
                    ShowHourDayRect();
                break;
            case 7:
                if (dayStem == 3 || dayStem == 1)
                    ShowHourDayRect();
                break;
            case 8:
                if (dayStem == 2 || dayStem == 4)
                    ShowHourDayRect();
                break;
            case 9:
                if (dayStem == 3 || dayStem == 5)
                    ShowHourDayRect();
                break;
            case 10:
                if (dayStem == 4 || dayStem == 6)
                    ShowHourDayRect();
                break;       
        }
   }

   /// <summary>
   /// Reads the name of the duty door from the details image with OCR. ZhiShiDoor gets a door index
   /// from 1 to 9, never 5, or stays 0 when no name matches; ErrorMessage is then set, because
   /// DisplaySecretStems cannot start its walk without the duty door.
   /// </summary>
   private void calcZhiShiMen(byte[] detailsChart)
   {
        using var matDetails = new Mat();
        CvInvoke.Imdecode(detailsChart, ImreadModes.Color, matDetails);

        Emgu.CV.Image<Bgr, Byte> imageDetails = new Emgu.CV.Image<Bgr, Byte>(matDetails);

        // A fixed 54 × 22 pixel crop of the details image, from which the door name is read.
        Rectangle detailsSection = new Rectangle(168, 188, 54, 22);
        imageDetails.ROI = detailsSection;

        string tessdataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata");

        // English Tesseract data is loaded from the tessdata folder beside the application.
        // SingleLine mode treats the crop as one line of text.
        using (var ocrEngine = new Emgu.CV.OCR.Tesseract(tessdataPath, "eng", Emgu.CV.OCR.OcrEngineMode.Default))
        {
            ocrEngine.PageSegMode = Emgu.CV.OCR.PageSegMode.SingleLine;

            // Give the image to the engine (passing the 'ROI' variable here handles the cropping automatically)
            ocrEngine.SetImage(imageDetails);
            ocrEngine.Recognize();
            string text = ocrEngine.GetUTF8Text().Trim();
            
            // The checks run in order, ignore case, and stop at the first substring found; for
            // example, text containing "Kaim" gives 6. The "jinngm" test is reached only when none
            // of the earlier substrings, including "jingm", appear in the text.
            if (text.Contains("xium", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 1;
            }
            else if(text.Contains("sim", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 2;
            } 
            else if(text.Contains("shangm", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 3;
            } 
            else if(text.Contains("dum", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 4;
            } 
            else if(text.Contains("kaim", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 6;
            }
            else if(text.Contains("jingm", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 7;
            } 
            else if(text.Contains("shengm", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 8;
            } 
            else if(text.Contains("jinngm", StringComparison.OrdinalIgnoreCase))
            {
                ZhiShiDoor = 9;
            } 
            else
            {
                ErrorMessage = "Bad details image.";
            }
        }
    }

    /// <summary>
    /// Reads the nine palaces of the QMDJ chart and derives every palace marker. It reads the yang
    /// or yin cycle by OCR, then for each palace matches the door, horse, god, star, empty horse,
    /// Tian Qin star and stems, tagging and rating stems as it goes. After the loop it takes
    /// ZhiFuStar and walks the secret stems. It then sets the 伏吟/反吟 flags, palace strengths, day
    /// voids, graves and punishments, and last the push-out chain, which reads all of those.
    /// </summary>
    private void calcQMDJ(byte[] QMDJChart)
    {
        using var matQMDJ = new Mat();
        CvInvoke.Imdecode(QMDJChart, ImreadModes.Color, matQMDJ);

        Emgu.CV.Image<Bgr, Byte> imageQMDJ = new Emgu.CV.Image<Bgr, Byte>(matQMDJ);

        // Palace rectangles on a 3 × 3 grid at fixed offsets. The top row is palaces 4, 9 and 2 at
        // x 0, 185 and 367; the middle row is 3, 5 and 7 at y 206; the bottom row is 8, 1 and 6 at
        // y 406. Each rectangle is a third of the image in width and in height.
        var palaceSections = new Dictionary<int, Rectangle>
        {
            {1, new Rectangle(185, 406, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {2, new Rectangle(367,   0, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {3, new Rectangle(  0, 206, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {4, new Rectangle(  0,   0, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {5, new Rectangle(185, 206, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {6, new Rectangle(367, 406, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {7, new Rectangle(367, 206, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {8, new Rectangle(  0, 406, imageQMDJ.Width / 3, imageQMDJ.Height / 3)},
            {9, new Rectangle(185,   0, imageQMDJ.Width / 3, imageQMDJ.Height / 3)}
        };

        // Despite the name, these rectangles are where each palace's upper stem is matched. Height
        // / 9 * 2 divides first, so a 610-pixel-high image gives 67 * 2 = 134.
        var doorTargets = new Dictionary<int, Rectangle>
        {
            {1, new Rectangle(306, 406, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {2, new Rectangle(488,   0, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {3, new Rectangle(125, 206, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {4, new Rectangle(125,   0, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {5, new Rectangle(312, 206, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {6, new Rectangle(488, 406, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {7, new Rectangle(488, 206, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {8, new Rectangle(125, 406, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {9, new Rectangle(308,   0, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)}
        };

        // Each palace's lower stem is matched in these rectangles.
        var star_locations = new Dictionary<int, Rectangle>
        {
            {1, new Rectangle(308, 530, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {2, new Rectangle(488, 130, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {3, new Rectangle(125, 332, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {4, new Rectangle(125, 130, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {5, new Rectangle(312, 332, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {6, new Rectangle(488, 530, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {7, new Rectangle(488, 332, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {8, new Rectangle(125, 530, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {9, new Rectangle(312, 130, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)}
        };

        // Side slots where the Tian Qin star template and the stem next to it are searched.
        var star_locationsTianQin = new Dictionary<int, Rectangle>
        {
            {1, new Rectangle(184, 466, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {2, new Rectangle(366, 66, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {3, new Rectangle(  0, 263, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {4, new Rectangle(  0, 62, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {5, new Rectangle(310, 206, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {6, new Rectangle(365, 462, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {7, new Rectangle(366, 262, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {8, new Rectangle(0, 462, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)},
            {9, new Rectangle(184, 60, imageQMDJ.Width / 9, imageQMDJ.Height / 9 * 2)}
        };

        // 57 × 57 squares for the empty-horse symbol, with keys only for palaces 2, 4, 6 and 8;
        // the code reads them only for those palaces.
        var horse_locations = new Dictionary<int, Rectangle>
        {
            {4, new Rectangle(122, 	0, 57, 57)},
            {2, new Rectangle(482, 	0, 57, 57)},
            {6, new Rectangle(482, 406, 57, 57)},
            {8, new Rectangle(122, 406, 57, 57)},
        };

        // The crop read by OCR to tell the yang cycle from the yin cycle.
        Rectangle YangYinRect = new Rectangle(218, 298, 75, 22);

        var doorDictDict = new Dictionary<int, Image<Bgr, Byte>>();

        string doorDictPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary", "Doors");

        // Door templates men1 to men9. men5 is loaded if present, but the door loop skips index 5.
        for (int i = 1; i <= 9; i++)
        {
            // Construct the full path: /Root/Dictionary/Doors/men(i).png
            string filePath = Path.Combine(doorDictPath, $"men{i}.png");

            if (File.Exists(filePath))
            {
                doorDictDict.Add(i, new Emgu.CV.Image<Bgr, Byte>(filePath));
            }
        }
        
        var godDictDict = new Dictionary<int, Image<Bgr, Byte>>();

        string godDictPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary", "Gods");

        // God templates she1 to she8. God 1 marks ZhiFuPalace, and gods 1 and 5 in palace 6 feed
        // the god 伏吟 and 反吟 checks.
        for (int i = 1; i <= 8; i++)
        {
            // Construct the full path: /Root/Dictionary/Gods/she(i).png
            string filePath = Path.Combine(godDictPath, $"she{i}.png");

            if (File.Exists(filePath))
            {
                godDictDict.Add(i, new Emgu.CV.Image<Bgr, Byte>(filePath));
            }
        }
        
        var starDictDict = new Dictionary<int, Image<Bgr, Byte>>();

        string starDictPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary", "Stars");

        // Star templates tia1 to tia9. Index 5 is left out of the per-palace star loop and is used
        // only for the Tian Qin check.
        for (int i = 1; i <= 9; i++)
        {
            // Construct the full path: /Root/Dictionary/Stars/tia(i).png
            string filePath = Path.Combine(starDictPath, $"tia{i}.png");

            if (File.Exists(filePath))
            {
                starDictDict.Add(i, new Emgu.CV.Image<Bgr, Byte>(filePath));
            }
        }

        var TianGanHr = new Dictionary<int, Image<Bgr, Byte>>();

        string NumberDictPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary", "Numeral");

        for (int i = 1; i <= 10; i++)
        {
            // Construct the full path: /Root/Dictionary/Numeral/h(i).png
            string filePath = Path.Combine(NumberDictPath, $"h{i}.png");

            if (File.Exists(filePath))
            {
                TianGanHr.Add(i, new Emgu.CV.Image<Bgr, Byte>(filePath));
            }
        }

        string dictionaryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionary");

        string filePathHorse = Path.Combine(dictionaryPath, "horse.png");
        // These single templates are loaded directly, without the File.Exists check used for the
        // dictionaries.
        var horseUSym = new Emgu.CV.Image<Bgr, Byte>(filePathHorse);

        string filePathEmpty = Path.Combine(dictionaryPath, "void.png");
        var emptyUSym = new Emgu.CV.Image<Bgr, Byte>(filePathEmpty);

        string filePathEmptyHorse = Path.Combine(dictionaryPath, "void_horse.png");
        var emptyHorseUSym = new Emgu.CV.Image<Bgr, Byte>(filePathEmptyHorse);

        var YangYinDict = new Dictionary<int, Image<Bgr, Byte>>();
        YangYinDict.Add(1, new Emgu.CV.Image<Bgr, Byte>(Path.Combine(dictionaryPath, "yangcycle.png")));
        YangYinDict.Add(2, new Emgu.CV.Image<Bgr, Byte>(Path.Combine(dictionaryPath, "yincycle.png")));

        // resultPalaces collects one PalaceParameters per palace, 1 to 9. palaceSecretStem is
        // filled by DisplaySecretStems with a secret-stem number for each palace it reaches.
        var resultPalaces = new Dictionary<int, PalaceParameters>();

        var palaceSecretStem = new Dictionary<int, int>();

        int 	bestDoorIdx = 0,
                bestGodIdx = 0,
                bestStarIdx = 0,
                bestStemIdx = 0,
                bestStemIdx2 = 0,
                horsePalace = 0,
                emptyHorsePalace = 0;

        bool	isTianQing = false;
        double 	bestScore = 0.0;

        // Find the yang or yin cycle
        bool	isYangCycle = false;
        // Setting the ROI crops the image that SetImage passes to the engine, so only the cycle
        // text is read.
        imageQMDJ.ROI = YangYinRect;

        var tessdataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata");

        using (var ocrEngine = new Emgu.CV.OCR.Tesseract(tessdataPath, "eng", Emgu.CV.OCR.OcrEngineMode.Default))
        {
            ocrEngine.PageSegMode = Emgu.CV.OCR.PageSegMode.SingleLine;

            // Give the image to the engine (passing the 'ROI' variable here handles the cropping automatically)
            ocrEngine.SetImage(imageQMDJ);
            ocrEngine.Recognize();
            string text = ocrEngine.GetUTF8Text().Trim();
            
            // Only text that contains "Yang", in any case, selects the yang cycle. Anything else,
            // including empty OCR output, is treated as yin.
            isYangCycle = text.Contains("Yang", StringComparison.OrdinalIgnoreCase);
        }

        for (int i = 1; i <= 9; i++)
        {
            PalaceParameters		resultPalace 	 = new PalaceParameters();

            // Doors, the horse, gods and stars are each searched across the whole palace
            // rectangle.
            imageQMDJ.ROI = palaceSections[i];
            bestScore = 0.0;

            // Find each palace door
            for (int j = 1; j <= 9; j++)
            {
                // Door 5 is skipped, so bestDoorIdx is never set to 5.
                if (j != 5)
                    using (var matchResult = new Mat()) 
                    {
                        // Perform Match
                        CvInvoke.MatchTemplate(imageQMDJ, doorDictDict[j], matchResult, TemplateMatchingType.CcoeffNormed);
                        
                        double tempMin = 0.0, tempMax = 0.0;
                        Point minLoc = new Point();
                        Point maxLoc = new Point();

                        // Find the maximum value location
                        CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);

                        if (tempMax > bestScore)
                        {
                            bestDoorIdx = j;
                            bestScore = tempMax;
                        }
                    }
            }

            using (var matchResult = new Mat())
            {
                CvInvoke.MatchTemplate(imageQMDJ, horseUSym, matchResult, TemplateMatchingType.CcoeffNormed);
                
                double tempMin = 0.0, tempMax = 0.0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                // Find the maximum value location
                CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);

                // A horse symbol scoring above 0.8 marks the palace. If several palaces pass,
                // horsePalace keeps the last one.
                if (tempMax > 0.8)
                {
                    horsePalace = i;
                    resultPalace.isHorse = true;
                }
            }

            resultPalace.door = bestDoorIdx;
           
            // Each search starts its own best score at 0, so a score from the door search cannot
            // block a god match.
            bestScore = 0.0;

            // Find each palace god
            for (int j = 1; j <= 8; j++)
            {
                
                using (var matchResult = new Mat()) 
                {
                    // Perform Match
                    CvInvoke.MatchTemplate(imageQMDJ, godDictDict[j], matchResult, TemplateMatchingType.CcoeffNormed);
                    
                    double tempMin = 0.0, tempMax = 0.0;
                    Point minLoc = new Point();
                    Point maxLoc = new Point();

                    // Find the maximum value location
                    CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);

                    if (tempMax > bestScore)
                    {
                        bestGodIdx = j;
                        bestScore = tempMax;
                    }
                }
            }

            resultPalace.god = bestGodIdx;
            // God 1 marks ZhiFuPalace, whose star then becomes ZhiFuStar. If no palace matched
            // god 1, ZhiFuPalace remains 0 and the lookup at that key fails.
            if (bestGodIdx == 1)
                ZhiFuPalace = i;

            bestScore = 0.0;

            // Find each palace star
            for (int j = 1; j <= 9; j++)
                if (j != 5)
                    using (var matchResult = new Mat()) 
                    {
                        // Perform Match
                        CvInvoke.MatchTemplate(imageQMDJ, starDictDict[j], matchResult, TemplateMatchingType.CcoeffNormed);
                        
                        double tempMin = 0.0, tempMax = 0.0;
                        Point minLoc = new Point();
                        Point maxLoc = new Point();

                        // Find the maximum value location
                        CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);

                        if (tempMax > bestScore)
                        {
                            bestStarIdx = j;
                            bestScore = tempMax;
                        }
                    }

            resultPalace.star = bestStarIdx;

            // The empty-horse symbol is checked only in the four corner palaces, in the square
            // from horse_locations. Every later search sets its own ROI, so this change does not
            // carry over.
            if (i == 2 || i == 4 || i == 6 || i == 8)
                using (var matchResult = new Mat()) 
                {
                    imageQMDJ.ROI = horse_locations[i];
                    CvInvoke.MatchTemplate(imageQMDJ, emptyHorseUSym, matchResult, TemplateMatchingType.CcoeffNormed);
                    double tempMin = 0.0, tempMax = 0.0;
                    Point minLoc = new Point();
                    Point maxLoc = new Point();
                    CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);
                    if (tempMax > 0.8)
                    {
                        emptyHorsePalace = i;
                        resultPalace.isEmptyHorse = true;
                    }
                }

            // Reset for every palace, so only palaces where the star passes the test below get
            // isTianQing.
            isTianQing = false;
            imageQMDJ.ROI = star_locationsTianQin[i];
            using (var matchResult = new Mat()) 
            {
                CvInvoke.MatchTemplate(imageQMDJ, starDictDict[5], matchResult, TemplateMatchingType.CcoeffNormed);

                double tempMin = 0.0, tempMax = 0.0;
                Point minLoc = new Point();
                Point maxLoc = new Point();

                // Find the maximum value location
                CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);

                // A Tian Qin star needs a score above 0.9, stricter than the horse checks.
                // TianQinPalace keeps the last palace that passes.
                if (tempMax > 0.9)
                {
                    isTianQing = true;
                    TianQinPalace = i;
                }
            }
            
            resultPalace.isTianQing = isTianQing;
            bestScore = 0.0;

            if (isTianQing)
            {
                // The Tian Qin stem is matched in the same side slot with stem templates scaled to
                // 0.4. It is then tagged with pillars and rated for this palace, like the upper
                // stem.
                var maxTQStem = 0;
                for (int j = 1; j <= 10; j++)
                {
                    // Perform Match
                    using var imageTG = TianGanHr[j].Resize(0.4f, Inter.Cubic);
                    using (var matchResult = new Mat()) 
                    {
                        imageQMDJ.ROI = star_locationsTianQin[i];
                        CvInvoke.MatchTemplate(imageQMDJ, imageTG, matchResult, TemplateMatchingType.CcoeffNormed);
                        
                        double tempMin = 0.0, tempMax = 0.0;
                        Point minLoc = new Point();
                        Point maxLoc = new Point();

                        // Find the maximum value location
                        CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);

                        if (tempMax > bestScore)
                        {
                            maxTQStem = j;
                            bestScore = tempMax;
                        }
                    }
                }

                resultPalace.tianQingStem = maxTQStem;

                displayBaziParamsOnStem(i, maxTQStem, true);
                displayStrengthOnStem(i, isTianQin: true, isUpperStem: true, stemStrength(maxTQStem, i, isYangCycle));
            }

            bestScore = 0.0;
                
            imageQMDJ.ROI = doorTargets[i];
            
            // Upper stem: the best 0.4-scaled stem template in the doorTargets rectangle. It is
            // tagged with pillars and rated.
            for (int j = 1; j <= 10; j++)
            {
                // Perform Match
                using var imageTG = TianGanHr[j].Resize(0.4f, Inter.Cubic);
                using (var matchResult = new Mat()) 
                {
                    CvInvoke.MatchTemplate(imageQMDJ, imageTG, matchResult, TemplateMatchingType.CcoeffNormed);
                    
                    double tempMin = 0.0, tempMax = 0.0;
                    Point minLoc = new Point();
                    Point maxLoc = new Point();

                    // Find the maximum value location
                    CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);
                    if (tempMax > bestScore)
                    {
                        bestStemIdx = j;
                        bestScore = tempMax;
                    }
                }
            }

            resultPalace.stemUpper = bestStemIdx;
            displayBaziParamsOnStem(i, bestStemIdx, false);
            displayStrengthOnStem(i, isTianQin: false, isUpperStem: true, stemStrength(bestStemIdx, i, isYangCycle));

            bestScore = 0.0;
            
            imageQMDJ.ROI = star_locations[i];

            // Lower stem, matched in the star_locations rectangle. It is rated but not tagged.
            for (int j = 1; j <= 10; j++)
            {
                // Perform Match
                using var imageTG = TianGanHr[j].Resize(0.4f, Inter.Cubic);
                using (var matchResult = new Mat()) 
                {
                    CvInvoke.MatchTemplate(imageQMDJ, imageTG, matchResult, TemplateMatchingType.CcoeffNormed);
                    
                    double tempMin = 0.0, tempMax = 0.0;
                    Point minLoc = new Point();
                    Point maxLoc = new Point();

                    // Find the maximum value location
                    CvInvoke.MinMaxLoc(matchResult, ref tempMin, ref tempMax, ref minLoc, ref maxLoc);
                    if (tempMax > bestScore)
                    {
                        bestStemIdx2 = j;
                        bestScore = tempMax;
                    }
                }
            }
            
            resultPalace.stemLower = bestStemIdx2;
            displayStrengthOnStem(i, isTianQin: false, isUpperStem: false, stemStrength(bestStemIdx2, i, isYangCycle));

            resultPalaces.Add(i, resultPalace);
        }
        
        // ZhiFuPalace must have been set by a god-1 match. Index 0 is not a key in resultPalaces.
        ZhiFuStar = resultPalaces[ZhiFuPalace].star;
        
        // This must run after the loop. It needs every palace's door and lower stem to find the
        // duty-door palace, and it needs baziParams.jiaziHour, which the stem tagging in the loop
        // may have just set. The grave and punishment checks below read the palaceSecretStem and
        // TianQinSecretStem it fills.
        DisplaySecretStems(resultPalaces, isYangCycle, ref palaceSecretStem);

        // Check 伏吟 atop
        if (resultPalaces[1].door == 1)
            isDoorFuyinStruck = true;
        // Door index 1 in palace 1 sets the door 伏吟 flag just above; index 9 there sets the door
        // 反吟 flag.
        if (resultPalaces[1].door == 9)
            isDoorFanyinStruck = true;
        if (resultPalaces[6].god == 1)
            isGodFuyinStruck = true;
        if (resultPalaces[6].god == 5)
            isGodFanyinStruck = true;
        if (resultPalaces[1].star == 1)
            isStarFuyinStruck = true;
        if (resultPalaces[9].star == 1)
            isStarFanyinStruck = true;
        // Stem 伏吟 compares palace 1's upper and lower stems. Stem 反吟 compares palace 6's upper
        // stem with palace 4's lower stem.
        if (resultPalaces[1].stemUpper == resultPalaces[1].stemLower)
            isStemFuyinStruck = true;
        if (resultPalaces[6].stemUpper == resultPalaces[4].stemLower)
            isStemFanyinStruck = true;
        
        // Each summary flag turns on when any of its four components is on.
        if (isGodFanyinStruck || isStarFanyinStruck || isDoorFanyinStruck || isStemFanyinStruck)
            isFanYinStruck = true;
        if (isGodFuyinStruck || isStarFuyinStruck || isDoorFuyinStruck || isStemFuyinStruck)
            isFuYinStruck = true;
        
        // Check Month (일진)
        displayPalaceStrength(baziParams.monthLower);

        // Check for horse empty. The day void comes from the day pillar as read, so a 甲 day is
        // not taken for the stem that hides it.
        var diff = dayStem - baziParams.dayLower;
        // The day stem (1–10) minus the day branch (1–12). The cases cover the even differences
        // from -10 to 8, and each difference marks fixed palaces as void. For example, day stem 3
        // with branch 1 gives 2, so palaces 2 and 7 get the 〇 mark; day stem 1 with branch 11
        // gives -10, which marks the same palaces.
        switch (diff)
        {
            case 0:
                IsEmpty6Visible = true;
                break;
            case -10:
            case  2:
                IsEmpty2Visible = true;
                IsEmpty7Visible = true;
                break;
            case  -8:
            case  4:
                IsEmpty9Visible = true;
                IsEmpty2Visible = true;
                break;
            case  -6:
            case  6:
                IsEmpty4Visible = true;
                break;
            case  -4:
            case  8:
                IsEmpty8Visible = true;
                IsEmpty3Visible = true;
                break;
            case -2:
                IsEmpty8Visible = true;
                IsEmpty1Visible = true;
                break;
        }
        
        // Palace 4 grave. Visible stems use the 1–10 index (8 is 辛 and 9 is 壬, as the inline notes
        // say). Secret stems use the 1–9 scale of GetSecretStemText, where 4 is 辛 and 5 is 壬. The
        // Tian Qin secret stem counts only when Tian Qin sits in this palace.
        if (resultPalaces[4].stemUpper == 8   // 辛
        ||  resultPalaces[4].stemLower == 8
        ||  resultPalaces[4].stemUpper == 9   // 壬
        ||  resultPalaces[4].stemLower == 9
        ||  resultPalaces[4].tianQingStem == 8
        ||  resultPalaces[4].tianQingStem == 9
        ||  palaceSecretStem[4] == 4          // 辛
        ||  palaceSecretStem[4] == 5          // 壬
        || (TianQinSecretStem == 4 && resultPalaces[4].isTianQing)
        || (TianQinSecretStem == 5 && resultPalaces[4].isTianQing))
        {
            isGrave4Struck = true;
            // isVisibleStem is set when the stem is visible. isSecretStem is set when it arrives
            // through a secret stem, and isTianQinSecretStem when that is Tian Qin's secret stem.
            // SameSecret is set when both hold, and the push-out rules use it to tell a visible
            // stem from a secret-only one.
            var isVisibleStem = resultPalaces[4].stemUpper == 8
                            || resultPalaces[4].stemLower == 8
                            || resultPalaces[4].tianQingStem == 8;
            var isTianQinSecretStem = TianQinSecretStem == 4 ? resultPalaces[4].isTianQing : false;
            var isSecretStem = palaceSecretStem[4] == 4 | isTianQinSecretStem;
            // The bool operators | and & evaluate both sides and give the same results as || and
            // &&. Example: a visible 辛 plus secret stem 4 makes Xin struck with SameSecret true;
            // secret stem 4 alone makes it struck with SameSecret false.
            isGrave4XinStruck = isVisibleStem | isSecretStem;
            isGrave4XinSameSecret = isVisibleStem & isSecretStem;
            isGrave4XinSameSecretTQ = isVisibleStem & isTianQinSecretStem;
            isVisibleStem = resultPalaces[4].stemUpper == 9
                            || resultPalaces[4].stemLower == 9 
                            || resultPalaces[4].tianQingStem == 9;
            isTianQinSecretStem = TianQinSecretStem == 5 ? resultPalaces[4].isTianQing : false;
            isSecretStem = (palaceSecretStem[4] == 5 
            | isTianQinSecretStem);
            isGrave4RenStruck = isVisibleStem | isSecretStem;
            isGrave4RenSameSecret = isVisibleStem & isSecretStem;
            isGrave4RenSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }
        
        // Palace 8 grave checks 丁, 己 and 庚: visible indices 4, 6 and 7, and secret values 7, 2 and
        // 3 respectively.
        if (resultPalaces[8].stemUpper == 4   // 丁
        ||  resultPalaces[8].stemLower == 4
        ||  resultPalaces[8].tianQingStem == 4
        ||  resultPalaces[8].stemUpper == 6   // 己
        ||  resultPalaces[8].stemLower == 6
        ||  resultPalaces[8].tianQingStem == 6
        ||  resultPalaces[8].stemUpper == 7   // 庚
        ||  resultPalaces[8].stemLower == 7
        ||  resultPalaces[8].tianQingStem == 7  
        ||  palaceSecretStem[8] == 7 
        ||  palaceSecretStem[8] == 2 
        ||  palaceSecretStem[8] == 3 
        || (TianQinSecretStem == 7 && resultPalaces[8].isTianQing)
        || (TianQinSecretStem == 2 && resultPalaces[8].isTianQing)
        || (TianQinSecretStem == 3 && resultPalaces[8].isTianQing))
        {
            isGrave8Struck = true;
            var isVisibleStem = resultPalaces[8].stemUpper == 4
                            || resultPalaces[8].stemLower == 4
                            || resultPalaces[8].tianQingStem == 4;
            var isTianQinSecretStem = TianQinSecretStem == 7 ? resultPalaces[8].isTianQing : false;
            var isSecretStem = palaceSecretStem[8] == 7 | isTianQinSecretStem;
            isGrave8DingStruck = isVisibleStem | isSecretStem;
            isGrave8DingSameSecret = isVisibleStem & isSecretStem;
            isGrave8DingSameSecretTQ = isVisibleStem & isTianQinSecretStem;
            isVisibleStem = resultPalaces[8].stemUpper == 6
                            || resultPalaces[8].stemLower == 6 
                            || resultPalaces[8].tianQingStem == 6;
            isTianQinSecretStem = TianQinSecretStem == 2 ? resultPalaces[8].isTianQing : false;
            isSecretStem = (palaceSecretStem[8] == 2 
            | isTianQinSecretStem);
            isGrave8JiStruck = isVisibleStem | isSecretStem;
            isGrave8JiSameSecret = isVisibleStem & isSecretStem;
            isGrave8JiSameSecretTQ = isVisibleStem & isTianQinSecretStem;
            isVisibleStem = resultPalaces[8].stemUpper == 7
                            || resultPalaces[8].stemLower == 7
                            || resultPalaces[8].tianQingStem == 7;
            isTianQinSecretStem = TianQinSecretStem == 3 ? resultPalaces[8].isTianQing : false;
            isSecretStem = (palaceSecretStem[8] == 3
            | isTianQinSecretStem);
            isGrave8GengStruck = isVisibleStem | isSecretStem;
            isGrave8GengSameSecret = isVisibleStem & isSecretStem;
            isGrave8GengSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }
        
        // Palace 2 grave checks 乙 and 癸: visible indices 2 and 10, and secret values 9 and 6.
        if (resultPalaces[2].tianQingStem == 2  // 乙
        ||  resultPalaces[2].stemLower == 2 
        ||  resultPalaces[2].stemUpper == 2
        ||  resultPalaces[2].tianQingStem == 10 // 癸
        ||  resultPalaces[2].stemUpper == 10
        ||  resultPalaces[2].stemLower == 10
        ||  palaceSecretStem[2] == 9 
        ||  palaceSecretStem[2] == 6 
        || (TianQinSecretStem == 9 && resultPalaces[2].isTianQing)
        || (TianQinSecretStem == 6 && resultPalaces[2].isTianQing))
        {
            isGrave2Struck = true;
            var	isVisibleStem = resultPalaces[2].stemUpper == 2
                                || resultPalaces[2].stemLower == 2
                                || resultPalaces[2].tianQingStem == 2;
            var isTianQinSecretStem = TianQinSecretStem == 9 ? resultPalaces[2].isTianQing : false;
            var isSecretStem = palaceSecretStem[2] == 9 | isTianQinSecretStem;
            isGrave2YiStruck = isVisibleStem | isSecretStem;
            isGrave2YiSameSecret = isVisibleStem & isSecretStem;
            isGrave2YiSameSecretTQ = isVisibleStem & isTianQinSecretStem;
            isVisibleStem = resultPalaces[2].stemUpper == 10
                            || resultPalaces[2].stemLower == 10 
                            || resultPalaces[2].tianQingStem == 10;
            isTianQinSecretStem = TianQinSecretStem == 6 ? resultPalaces[2].isTianQing : false;
            isSecretStem = palaceSecretStem[2] == 6 | isTianQinSecretStem;
            isGrave2GuiStruck = isVisibleStem | isSecretStem;
            isGrave2GuiSameSecret = isVisibleStem & isSecretStem;
            isGrave2GuiSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }
        
        // Palace 6 grave checks 乙, 丙 and 戊: visible indices 2, 3 and 5, and secret values 9, 8 and
        // 1. GetTranslatedSecretStem maps 3 to 8 and 5 to 1, so each pair names the same stem.
        if (resultPalaces[6].tianQingStem == 2
        ||  resultPalaces[6].stemUpper == 2
        ||  resultPalaces[6].stemLower == 2
        ||  resultPalaces[6].tianQingStem == 3
        ||  resultPalaces[6].stemLower == 3 
        ||  resultPalaces[6].stemUpper == 3
        ||  resultPalaces[6].stemUpper == 5
        ||  resultPalaces[6].stemLower == 5
        ||  resultPalaces[6].tianQingStem == 5
        ||  palaceSecretStem[6] == 9 
        ||  palaceSecretStem[6] == 8 
        ||  palaceSecretStem[6] == 1 
        || (TianQinSecretStem == 9 && resultPalaces[6].isTianQing)
        || (TianQinSecretStem == 8 && resultPalaces[6].isTianQing)
        || (TianQinSecretStem == 1 && resultPalaces[6].isTianQing))
        {
            isGrave6Struck = true;
            var isVisibleStem = resultPalaces[6].stemUpper == 2
                            || resultPalaces[6].stemLower == 2
                            || resultPalaces[6].tianQingStem == 2;
            var isTianQinSecretStem = TianQinSecretStem == 9 ? resultPalaces[6].isTianQing : false;
            var isSecretStem = palaceSecretStem[6] == 9 | isTianQinSecretStem;
            isGrave6YiStruck = isVisibleStem | isSecretStem;
            isGrave6YiSameSecret = isVisibleStem & isSecretStem;
            isGrave6YiSameSecretTQ = isVisibleStem & isTianQinSecretStem;
            isVisibleStem = resultPalaces[6].stemUpper == 3
                            || resultPalaces[6].stemLower == 3
                            || resultPalaces[6].tianQingStem == 3;
            isTianQinSecretStem = TianQinSecretStem == 8 ? resultPalaces[6].isTianQing : false;
            isSecretStem = palaceSecretStem[6] == 8 | isTianQinSecretStem;
            isGrave6BingStruck = isVisibleStem | isSecretStem;
            isGrave6BingSameSecret = isVisibleStem & isSecretStem;
            isGrave6BingSameSecretTQ = isVisibleStem & isTianQinSecretStem;
            isVisibleStem = resultPalaces[6].stemUpper == 5 
                            || resultPalaces[6].stemLower == 5
                            || resultPalaces[6].tianQingStem ==  5;
            isTianQinSecretStem = TianQinSecretStem == 1 ? resultPalaces[6].isTianQing : false;
            isSecretStem = palaceSecretStem[6] == 1 | isTianQinSecretStem;
            isGrave6WuStruck = isVisibleStem | isSecretStem;
            isGrave6WuSameSecret = isVisibleStem & isSecretStem;
            isGrave6WuSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }
        
        // Door and star graves are fixed indices per palace: in palace 4, doors 1, 8 and 2 and
        // stars 1 and 8; in palace 8, doors 7 and 6 and stars 6 and 7; in palace 2, doors 3 and 4
        // and stars 3 and 4; in palace 6, door 9 and star 9.
        if (resultPalaces[4].door == 1)
            isGrave4XiuMenStruck = true;
        if (resultPalaces[4].door == 8)
            isGrave4ShengMenStruck = true;
        if (resultPalaces[4].door == 2)
            isGrave4SiMenStruck = true;
        if (resultPalaces[4].star == 1)
            isGrave4TianPengStruck = true;
        if (resultPalaces[4].star == 8)
            isGrave4TianRenStruck = true;
        if (resultPalaces[4].star == 5)
            isGrave4TianQinStruck = true;
        // The star loop never picks index 5, so in practice the Tian Qin grave in palace 4 comes
        // from isTianQing.
        if (resultPalaces[4].isTianQing)
            isGrave4TianQinStruck = true;
        // Palace 8 入墓
        if (resultPalaces[8].door == 7)
            isGrave8JingMenStruck = true;
        if (resultPalaces[8].door == 6)
            isGrave8KaiMenStruck = true;
        if (resultPalaces[8].star == 6)
            isGrave8TianXinStruck = true;
        if (resultPalaces[8].star == 7)
            isGrave8TianZhuStruck = true;
        // Palace 2 入墓
        if (resultPalaces[2].door == 3)
            isGrave2ShangMenStruck = true;
        if (resultPalaces[2].door == 4)
            isGrave2DuMenStruck = true;
        if (resultPalaces[2].star == 3)
            isGrave2TianChongStruck = true;
        if (resultPalaces[2].star == 4)
            isGrave2TianFuStruck = true;
        // Palace 6 入墓
        if (resultPalaces[6].door == 9)
            isGrave6JingMenStruck = true;
        if (resultPalaces[6].star == 9)
            isGrave6TianYingStruck = true;

        // PUNISHMENT PALACES
        // Punish palace 4
        if (resultPalaces[4].stemUpper == 10
        ||  resultPalaces[4].stemLower == 10
        ||  resultPalaces[4].tianQingStem == 10
        ||  resultPalaces[4].stemUpper == 9 
        ||  resultPalaces[4].stemLower == 9 
        ||  resultPalaces[4].tianQingStem == 9
        ||  palaceSecretStem[4] == 6
        ||  palaceSecretStem[4] == 5
        || (TianQinSecretStem == 6 && resultPalaces[4].isTianQing)
        || (TianQinSecretStem == 5 && resultPalaces[4].isTianQing))
        {
            // Palace 4 punishment checks 癸 (visible 10, secret 6) and 壬 (visible 9, secret 5). Its
            // flags are kept apart from the grave flags so that the push-out chain can treat the
            // two 壬 markers separately.
            isPunish4Struck = true;
            var isVisibleStem =  resultPalaces[4].stemUpper == 10
                          | resultPalaces[4].stemLower == 10 
                          | resultPalaces[4].tianQingStem == 10;
            var isTianQinSecretStem = TianQinSecretStem == 6 ? resultPalaces[4].isTianQing : false;
            var isSecretStem = (palaceSecretStem[4] == 6 
            | isTianQinSecretStem);
            isPunish4GuiStruck = isVisibleStem | isSecretStem;
            isPunish4GuiSameSecret = isVisibleStem & isSecretStem;
            isPunish4GuiSameSecretTQ = isVisibleStem & isTianQinSecretStem;

            isVisibleStem =  resultPalaces[4].stemUpper == 9
                            || resultPalaces[4].stemLower == 9 
                            || resultPalaces[4].tianQingStem == 9;
            isTianQinSecretStem = TianQinSecretStem == 5 ? resultPalaces[4].isTianQing : false;
            isSecretStem = (palaceSecretStem[4] == 5 
            | isTianQinSecretStem);
            isPunish4RenStruck = isVisibleStem | isSecretStem;
            isPunish4RenSameSecret = isVisibleStem & isSecretStem;
            isPunish4RenSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }

        // Punish palace 3
        if (resultPalaces[3].stemUpper == 5
        ||  resultPalaces[3].stemLower == 5
        ||  resultPalaces[3].tianQingStem == 5
        ||  palaceSecretStem[3] == 1
        || (TianQinSecretStem == 1 && resultPalaces[3].isTianQing))
        {
            // Palace 3 punishment has only 戊 (visible 5, secret 1). It keeps no SameSecret flags,
            // because no push-out case reaches palace 3.
            isPunish3Struck = true;      
            isPunish3WuStruck = resultPalaces[3].stemUpper == 5
                            || resultPalaces[3].stemLower == 5
                            || resultPalaces[3].tianQingStem == 5
                            || palaceSecretStem[3] == 1
                            || (TianQinSecretStem == 1 ? resultPalaces[3].isTianQing : false);
        }
        
        // Palace 8 punishment repeats the 庚 test of the grave check with its own flags, so the
        // push-out chain can treat the two markers separately.
        if (resultPalaces[8].stemUpper == 7
        ||  resultPalaces[8].stemLower == 7
        ||  resultPalaces[8].tianQingStem == 7
        ||  palaceSecretStem[8] == 3
        || (TianQinSecretStem == 3 && resultPalaces[8].isTianQing))
        {
            isPunish8Struck = true;
            var isVisibleStem =  (resultPalaces[8].stemUpper == 7
                        | resultPalaces[8].stemLower == 7
                        | resultPalaces[8].tianQingStem == 7);
            var isTianQinSecretStem =  TianQinSecretStem == 3 ? resultPalaces[8].isTianQing : false;
            var isSecretStem =  (palaceSecretStem[8] == 3
                        | isTianQinSecretStem);
            isPunish8GengStruck = isVisibleStem | isSecretStem;
            isPunish8GengSameSecret = isVisibleStem & isSecretStem;
            isPunish8GengSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }

        // Palace 9 punishment checks 辛 only: visible 8 or secret 4.
        if (resultPalaces[9].stemUpper == 8
        ||  resultPalaces[9].stemLower == 8
        ||  resultPalaces[9].tianQingStem == 8
        ||  palaceSecretStem[9] == 4
        || (TianQinSecretStem == 4 && resultPalaces[9].isTianQing))
        {
            isPunish9Struck = true;
            isPunish9XinStruck = resultPalaces[9].stemUpper == 8 
                            || resultPalaces[9].stemLower == 8
                            || resultPalaces[9].tianQingStem == 8
                            || palaceSecretStem[9] == 4
                            || (TianQinSecretStem == 4 ? resultPalaces[9].isTianQing : false);
        }
        
        // Palace 2 punishment checks 己: visible 6 or secret 2.
        if (resultPalaces[2].stemUpper == 6 
        ||  resultPalaces[2].stemLower == 6
        ||  resultPalaces[2].tianQingStem == 6
        ||  palaceSecretStem[2] == 2
        || (TianQinSecretStem == 2 && resultPalaces[2].isTianQing))
        {
            isPunish2Struck = true;
            var isVisibleStem =  resultPalaces[2].stemUpper == 6
                            || resultPalaces[2].stemLower == 6
                            || resultPalaces[2].tianQingStem == 6;
            var isTianQinSecretStem = TianQinSecretStem == 2 ? resultPalaces[2].isTianQing : false;
            var isSecretStem = (palaceSecretStem[2] == 2
            | isTianQinSecretStem);
            isPunish2JiStruck = isVisibleStem | isSecretStem;
            isPunish2JiSameSecret = isVisibleStem & isSecretStem;
            isPunish2JiSameSecretTQ = isVisibleStem & isTianQinSecretStem;
        }

        // FU stem check, push out 天干
        switch (horsePalace)
        { 
            // The horse palace selects a fixed priority list that starts with markers in the
            // opposite palace and ends with its own. A candidate needs an active marker and must
            // not rely only on a secret stem: the clause !(secret == n && !SameSecret) rejects a
            // stem present solely as that palace's secret stem, and the TQ clause does the same
            // for Tian Qin's. Nothing is pushed out when the horse palace shows an empty horse or
            // a void mark, or when horsePalace is 0 or odd.
            case 4:
                if (!resultPalaces[4].isEmptyHorse && !IsEmpty4Visible)
                {
                    // Example: palaceSecretStem[6] is 9 and palace 6 has no visible 乙.
                    // isGrave6YiStruck is true but isGrave6YiSameSecret is false, so this test
                    // fails and the chain moves on to 丙.
                    if (isGrave6YiStruck  && !(palaceSecretStem[6] == 9 && !isGrave6YiSameSecret) 
                                          && !(TianQinSecretStem == 9 && resultPalaces[6].isTianQing && !isGrave6YiSameSecretTQ))
                        IsPushOutGrave6Yi = true;
                    if (!IsPushOutGrave6Yi && isGrave6BingStruck && !(palaceSecretStem[6] == 8 && !isGrave6BingSameSecret) 
                                           && !(TianQinSecretStem == 8 && resultPalaces[6].isTianQing && !isGrave6BingSameSecretTQ))
                        IsPushOutGrave6Bing = true;
                    if (!IsPushOutGrave6Yi && !IsPushOutGrave6Bing && isGrave6WuStruck  && !(palaceSecretStem[6] == 1 && !isGrave6WuSameSecret) 
                                               && !(TianQinSecretStem == 1 && resultPalaces[6].isTianQing && !isGrave6WuSameSecretTQ))
                        IsPushOutGrave6Wu = true;
                    if (!IsPushOutGrave6Yi && !IsPushOutGrave6Bing && !IsPushOutGrave6Wu && isGrave4XinStruck  && !(palaceSecretStem[4] == 4 && !isGrave4XinSameSecret) 
                                                                      && !(TianQinSecretStem == 4 && resultPalaces[4].isTianQing && !isGrave4XinSameSecretTQ))
                        IsPushOutGrave4Xin = true;
                    // Each later step tests the push-out flags before it, so a struck Xin that was
                    // not pushed out (a secret stem only) blocks no later candidate.
                    if (!IsPushOutGrave6Yi && !IsPushOutGrave6Bing && !IsPushOutGrave6Wu && !IsPushOutGrave4Xin 
                                           && isGrave4RenStruck  && !(palaceSecretStem[4] == 5 && !isGrave4RenSameSecret) 
                                                                 && !(TianQinSecretStem == 5 && resultPalaces[4].isTianQing && !isGrave4RenSameSecretTQ))
                        IsPushOutGrave4Ren = true;
                    if (!IsPushOutGrave6Yi && !IsPushOutGrave6Bing && !IsPushOutGrave6Wu && !IsPushOutGrave4Xin && !IsPushOutGrave4Ren 
                                           && isPunish4RenStruck  && !(palaceSecretStem[4] == 5 && !isPunish4RenSameSecret) 
                                                                  && !(TianQinSecretStem == 5 && resultPalaces[4].isTianQing && !isPunish4RenSameSecretTQ))
                        IsPushOutPunish4Ren = true;
                    if (!IsPushOutGrave6Yi && !IsPushOutGrave6Bing && !IsPushOutGrave6Wu && !IsPushOutGrave4Xin && !IsPushOutGrave4Ren && !IsPushOutPunish4Ren 
                                           && isPunish4GuiStruck  && !(palaceSecretStem[4] == 6 && !isPunish4GuiSameSecret) 
                                                                  && !(TianQinSecretStem == 6 && resultPalaces[4].isTianQing && !isPunish4GuiSameSecretTQ))
                        IsPushOutPunish4Gui = true;
                }
                break;
            // With the horse in palace 2, the palace 8 markers come first (丁, 己, 庚, then the 庚
            // punishment), then 乙, 癸 and the 己 punishment of palace 2.
            case 2:
                if (!resultPalaces[2].isEmptyHorse && !IsEmpty2Visible)
                {
                    if (isGrave8DingStruck  && !(palaceSecretStem[8] == 7 && !isGrave8DingSameSecret) 
                                            && !(TianQinSecretStem == 7 && resultPalaces[8].isTianQing && !isGrave8DingSameSecretTQ))
                        IsPushOutGrave8Ding = true;
                    if (!IsPushOutGrave8Ding && isGrave8JiStruck  && !(palaceSecretStem[8] == 2 && !isGrave8JiSameSecret) 
                                             && !(TianQinSecretStem == 2 && resultPalaces[8].isTianQing && !isGrave8JiSameSecretTQ))
                        IsPushOutGrave8Ji = true;
                    if (!IsPushOutGrave8Ding && !IsPushOutGrave8Ji && isGrave8GengStruck  && !(palaceSecretStem[8] == 3 && !isGrave8GengSameSecret) 
                                                                   && !(TianQinSecretStem == 3 && resultPalaces[8].isTianQing && !isGrave8GengSameSecretTQ))
                        IsPushOutGrave8Geng = true;
                    if (!IsPushOutGrave8Ding && !IsPushOutGrave8Ji && !IsPushOutGrave8Geng && isPunish8GengStruck  && !(palaceSecretStem[8] == 3 && !isPunish8GengSameSecret) 
                                                                                           && !(TianQinSecretStem == 3 && resultPalaces[8].isTianQing && !isPunish8GengSameSecretTQ))
                        IsPushOutPunish8Geng = true;
                    // From here on, the chain tests IsPushOutPunish8Geng, the push-out flag, as
                    // case 8 does.
                    if (!IsPushOutGrave8Ding && !IsPushOutGrave8Ji && !IsPushOutGrave8Geng && !IsPushOutPunish8Geng 
                                             && isGrave2YiStruck  && !(palaceSecretStem[2] == 9 && !isGrave2YiSameSecret) 
                                                                  && !(TianQinSecretStem == 9 && resultPalaces[2].isTianQing && !isGrave2YiSameSecretTQ))
                        IsPushOutGrave2Yi = true;
                    if (!IsPushOutGrave8Ding && !IsPushOutGrave8Ji && !IsPushOutGrave8Geng && !IsPushOutPunish8Geng && !IsPushOutGrave2Yi 
                                             && isGrave2GuiStruck  && !(palaceSecretStem[2] == 6 && !isGrave2GuiSameSecret) 
                                                                   && !(TianQinSecretStem == 6 && resultPalaces[2].isTianQing && !isGrave2GuiSameSecretTQ))
                        IsPushOutGrave2Gui = true;
                    if (!IsPushOutGrave8Ding && !IsPushOutGrave8Ji && !IsPushOutGrave8Geng && !IsPushOutPunish8Geng && !IsPushOutGrave2Yi && !IsPushOutGrave2Gui 
                                             && isPunish2JiStruck  && !(palaceSecretStem[2] == 2 && !isPunish2JiSameSecret) 
                                                                   && !(TianQinSecretStem == 2 && resultPalaces[2].isTianQing && !isPunish2JiSameSecretTQ))
                        IsPushOutPunish2Ji = true;
                }
                break;
            // With the horse in palace 8 the order is reversed: palace 2 first, then the palace 8
            // grave stems. The 庚 punishment of palace 8 is not part of this list.
            case 8:
                if (!resultPalaces[8].isEmptyHorse && !IsEmpty8Visible)
                {
                    if (isGrave2YiStruck  && !(palaceSecretStem[2] == 9 && !isGrave2YiSameSecret)
                                          && !(TianQinSecretStem == 9 && resultPalaces[2].isTianQing && !isGrave2YiSameSecretTQ))
                        IsPushOutGrave2Yi = true;
                    if (!IsPushOutGrave2Yi && isGrave2GuiStruck  && !(palaceSecretStem[2] == 6 && !isGrave2GuiSameSecret)
                                            && !(TianQinSecretStem == 6 && resultPalaces[2].isTianQing && !isGrave2GuiSameSecretTQ))
                        IsPushOutGrave2Gui = true;
                    if (!IsPushOutGrave2Yi && !IsPushOutGrave2Gui && isPunish2JiStruck   && !(palaceSecretStem[2] == 2 && !isPunish2JiSameSecret)
                                                                   && !(TianQinSecretStem == 2 && resultPalaces[2].isTianQing && !isPunish2JiSameSecretTQ))
                        IsPushOutPunish2Ji = true;
                    if (!IsPushOutGrave2Yi && !IsPushOutGrave2Gui && !IsPushOutPunish2Ji
                                           && isGrave8DingStruck && !(palaceSecretStem[8] == 7 && !isGrave8DingSameSecret)
                                                                 && !(TianQinSecretStem == 7 && resultPalaces[8].isTianQing && !isGrave8DingSameSecretTQ))
                        IsPushOutGrave8Ding = true;
                    if (!IsPushOutGrave2Yi && !IsPushOutGrave2Gui && !IsPushOutPunish2Ji && !IsPushOutGrave8Ding 
                                           && isGrave8JiStruck   && !(palaceSecretStem[8] == 2 && !isGrave8JiSameSecret)
                                                                 && !(TianQinSecretStem == 2 && resultPalaces[8].isTianQing && !isGrave8JiSameSecretTQ))
                        IsPushOutGrave8Ji = true;
                    if (!IsPushOutGrave2Yi && !IsPushOutGrave2Gui && !IsPushOutPunish2Ji && !IsPushOutGrave8Ding && !IsPushOutGrave8Ji 
                                           && isGrave8GengStruck && !(palaceSecretStem[8] == 3 && !isGrave8GengSameSecret)
                                                                 && !(TianQinSecretStem == 3 && resultPalaces[8].isTianQing && !isGrave8GengSameSecretTQ))
                        IsPushOutGrave8Geng = true;
                }
                break;
            // With the horse in palace 6, the palace 4 markers come first (辛, 壬, then the 壬 and 癸
            // punishments), then the palace 6 grave stems.
            case 6:
                if (!resultPalaces[6].isEmptyHorse)
                {
                    // This return ends calcQMDJ, which has the same effect as skipping the chain,
                    // because nothing follows the switch.
                    if (IsEmpty6Visible)
                        return;
                    if (isGrave4XinStruck  && !(palaceSecretStem[4] == 4 && !isGrave4XinSameSecret) 
                                           && !(TianQinSecretStem == 4 && resultPalaces[4].isTianQing && !isGrave4XinSameSecretTQ))
                        IsPushOutGrave4Xin = true;
                    if (!IsPushOutGrave4Xin && isGrave4RenStruck  && !(palaceSecretStem[4] == 5 && !isGrave4RenSameSecret) 
                                            && !(TianQinSecretStem == 5 && resultPalaces[4].isTianQing && !isGrave4RenSameSecretTQ))
                        IsPushOutGrave4Ren = true;
                    if (!IsPushOutGrave4Xin && !IsPushOutGrave4Ren && isPunish4RenStruck  && !(palaceSecretStem[4] == 5 && !isPunish4RenSameSecret) 
                                                                   && !(TianQinSecretStem == 5 && resultPalaces[4].isTianQing && !isPunish4RenSameSecretTQ))
                        IsPushOutPunish4Ren = true;
                    if (!IsPushOutGrave4Xin && !IsPushOutGrave4Ren && !IsPushOutPunish4Ren && isPunish4GuiStruck  && !(palaceSecretStem[4] == 6 && !isPunish4GuiSameSecret) 
                                                                                           && !(TianQinSecretStem == 6 && resultPalaces[4].isTianQing && !isPunish4GuiSameSecretTQ))
                        IsPushOutPunish4Gui = true;
                    if (!IsPushOutGrave4Xin && !IsPushOutGrave4Ren && !IsPushOutPunish4Ren && !IsPushOutPunish4Gui && isGrave6YiStruck  && !(palaceSecretStem[6] == 9 && !isGrave6YiSameSecret) 
                                                                                                                   && !(TianQinSecretStem == 9 && resultPalaces[6].isTianQing && !isGrave6YiSameSecretTQ))
                        IsPushOutGrave6Yi = true;
                    if (!IsPushOutGrave4Xin && !IsPushOutGrave4Ren && !IsPushOutPunish4Ren && !IsPushOutPunish4Gui && !IsPushOutGrave6Yi && isGrave6BingStruck  && !(palaceSecretStem[6] == 8 && !isGrave6BingSameSecret) 
                                                                                                                                           && !(TianQinSecretStem == 8 && resultPalaces[6].isTianQing && !isGrave6BingSameSecretTQ))
                        IsPushOutGrave6Bing = true;
                    if (!IsPushOutGrave4Xin && !IsPushOutGrave4Ren && !IsPushOutPunish4Ren && !IsPushOutPunish4Gui && !IsPushOutGrave6Yi && !IsPushOutGrave6Bing 
                                            && isGrave6WuStruck  && !(palaceSecretStem[6] == 1 && !isGrave6WuSameSecret) 
                                                                 && !(TianQinSecretStem == 1 && resultPalaces[6].isTianQing && !isGrave6WuSameSecretTQ))
                        IsPushOutGrave6Wu = true;                    
                }
                break;
        }
    }

    /// <summary>
    /// Sets STRONG or WEAK on a few palaces from the month branch index. For example, branch 3 or 4
    /// makes palaces 3 and 4 STRONG and palaces 8 and 2 WEAK; branches 2, 5, 8 and 11 share one
    /// case. A month branch of 0 matches no case and leaves every text empty.
    /// </summary>
    private void displayPalaceStrength(int month)
    {
        switch (month)
        {
            case  1:
            case 12:
                lblPalaceStrength1 = "STRONG";
                lblPalaceStrength9 = "WEAK";
                break;
            case  3:
            case  4:
                lblPalaceStrength3 = "STRONG";
                lblPalaceStrength4 = "STRONG";
                lblPalaceStrength8 = "WEAK";
                lblPalaceStrength2 = "WEAK";
                break;
            case  6:
            case  7:
                lblPalaceStrength9 = "STRONG";
                lblPalaceStrength7 = "WEAK";
                lblPalaceStrength6 = "WEAK";
                break;
            case  9:
            case 10:
                lblPalaceStrength7 = "STRONG";
                lblPalaceStrength6 = "STRONG";
                lblPalaceStrength3 = "WEAK";
                lblPalaceStrength4 = "WEAK";
                break;
            case  2:
            case  5:
            case  8:
            case 11:
                lblPalaceStrength2 = "STRONG";
                lblPalaceStrength8 = "STRONG";
                lblPalaceStrength1 = "WEAK";  
                break;
        }
    }
    /// <summary>
    /// Appends a tag for each pillar whose stem equals the given stem, to either the upper-stem
    /// message or the Tian Qin message of that palace. One stem can collect several tags; a stem
    /// equal to both the year and day stems gets "太岁 日干 ". When the hour stem is 1,
    /// DisplayHourStemBaziParam supplies the hour tag and, as a side effect, sets
    /// baziParams.jiaziHour, which the secret-stem walk reads later. Palace 5 has no case, so its
    /// stems get no tags.
    /// </summary>
    private void displayBaziParamsOnStem(int palace, int upperstem, bool isTianQin)
    {
        switch (palace)
        {
            case 1:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg1 += "太岁 ";
                    else
                        lblTQStemMsg1 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg1 += "月干 ";
                    else
                        lblTQStemMsg1 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg1 += "日干 ";
                    else
                        lblTQStemMsg1 += "日干 ";
                }
                // When the stem is not the hour stem, the Jia-hour fallback appends to the same
                // message as the other tags: Tian Qin's when isTianQin is set.
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg1 += "时干 ";
                    else
                        lblTQStemMsg1 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg1 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg1 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                break;
            case 2:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg2 += "太岁 ";
                    else
                        lblTQStemMsg2 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg2 += "月干 ";
                    else
                        lblTQStemMsg2 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg2 += "日干 ";
                    else
                        lblTQStemMsg2 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg2 += "时干 ";
                    else
                        lblTQStemMsg2 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg2 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg2 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                break;
            case 3:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg3 += "太岁 ";
                    else
                        lblTQStemMsg3 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg3 += "月干 ";
                    else
                        lblTQStemMsg3 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg3 += "日干 ";
                    else
                        lblTQStemMsg3 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg3 += "时干 ";
                    else
                        lblTQStemMsg3 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg3 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg3 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                break;
            case 4:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg4 += "太岁 ";
                    else
                        lblTQStemMsg4 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg4 += "月干 ";
                    else
                        lblTQStemMsg4 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg4 += "日干 ";
                    else
                        lblTQStemMsg4 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg4 += "时干 ";
                    else
                        lblTQStemMsg4 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg4 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg4 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                
                break;
            case 6:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg6 += "太岁 ";
                    else
                        lblTQStemMsg6 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg6 += "月干 ";
                    else
                        lblTQStemMsg6 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg6 += "日干 ";
                    else
                        lblTQStemMsg6 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg6 += "时干 ";
                    else
                        lblTQStemMsg6 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg6 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg6 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                
                break;
            case 7:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg7 += "太岁 ";
                    else
                        lblTQStemMsg7 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg7 += "月干 ";
                    else
                        lblTQStemMsg7 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg7 += "日干 ";
                    else
                        lblTQStemMsg7 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg7 += "时干 ";
                    else
                        lblTQStemMsg7 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg7 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg7 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                
                break;
            case 8:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg8 += "太岁 ";
                    else
                        lblTQStemMsg8 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg8 += "月干 ";
                    else
                        lblTQStemMsg8 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg8 += "日干 ";
                    else
                        lblTQStemMsg8 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg8 += "时干 ";
                    else
                        lblTQStemMsg8 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg8 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg8 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                
                break;
            case 9:
                if (upperstem == baziParams.yearUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg9 += "太岁 ";
                    else
                        lblTQStemMsg9 += "太岁 ";
                }
                if (upperstem == baziParams.monthUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg9 += "月干 ";
                    else
                        lblTQStemMsg9 += "月干 ";
                }
                if (upperstem == baziParams.dayUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg9 += "日干 ";
                    else
                        lblTQStemMsg9 += "日干 ";
                }
                if (upperstem == baziParams.hourUpper)
                {
                    if (!isTianQin)
                        lblUpperStemMsg9 += "时干 ";
                    else
                        lblTQStemMsg9 += "时干 ";
                }
                else if (!isTianQin)
                {
                    lblUpperStemMsg9 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }
                else
                {
                    lblTQStemMsg9 += DisplayHourStemBaziParam(baziParams.hourUpper, baziParams.hourLower, upperstem);
                }

                break;
        }
    }

    /// <summary>
    /// Maps the branch of a pillar whose stem is 1 to the stem used in its place: 1→5, 3→10, 5→9,
    /// 7→8, 9→7, 11→6. Even branches give 0. DisplayHourStemBaziParam uses the same pairs for the
    /// hour.
    /// </summary>
    private int JiaActualStem(int BaziLower)
    {
        switch (BaziLower)
        {
            case 1:
                return 5;
            case 3:
                return 10;
            case 5:
                return 9;
            case 7:
                return 8;
            case 9:
                return 7;
            case 11:
                return 6;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Gives the hour tag when the hour stem is 1. It returns "时干 " and records the substitute in
    /// jiaziHour only when UpperStem equals the stem paired with the hour branch; for example, hour
    /// branch 3 with UpperStem 10 sets jiaziHour to 10. Any other hour stem, or a mismatch, returns
    /// an empty string.
    /// </summary>
    private string DisplayHourStemBaziParam(int BaziHourUpper, int BaziHourLower, int UpperStem)
    {
        if (BaziHourUpper == 1)
        {
            switch (BaziHourLower)
            {
                case 1:
                    if (UpperStem == 5)
                    {
                        baziParams.jiaziHour = 5;
                        return "时干 ";
                    }
                    break;
                case 3:
                    if (UpperStem == 10)
                    {
                        baziParams.jiaziHour = 10;
                        return "时干 ";
                    }
                    break;
                case 5:
                    if (UpperStem == 9)
                    {
                        baziParams.jiaziHour = 9;
                        return "时干 ";
                    }
                    break;
                case 7:
                    if (UpperStem == 8)
                    {
                        baziParams.jiaziHour = 8;
                        return "时干 ";
                    }
                    break;
                case 9:
                    if (UpperStem == 7)
                    {
                        baziParams.jiaziHour = 7;
                        return "时干 ";
                    }
                    break;
                case 11:
                    if (UpperStem == 6)
                    {
                        baziParams.jiaziHour = 6;
                        return "时干 ";
                    }
                    break;
            }
        }
        return "";
    }

    /// <summary>
    /// Stores a strength text for the Tian Qin, upper or lower stem of a palace. isTianQin takes
    /// precedence over isUpperStem. Palace 5 has no case, so its value is dropped.
    /// </summary>
    private void displayStrengthOnStem(int palace, bool isTianQin, bool isUpperStem, int strength)
    {
        switch (palace)
        {
            case 1:
                if (isTianQin)
                    lblTQStem1 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem1 = strengthText(strength);
                else
                    lblLowerStem1 = strengthText(strength);
                break;
            case 2:
                if (isTianQin)
                    lblTQStem2 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem2 = strengthText(strength);
                else
                    lblLowerStem2 = strengthText(strength);
               break;
            case 3:
                if (isTianQin)
                    lblTQStem3 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem3 = strengthText(strength);
                else
                    lblLowerStem3 = strengthText(strength);
               break;
            case 4:
                if (isTianQin)
                    lblTQStem4 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem4 = strengthText(strength);
                else
                    lblLowerStem4 = strengthText(strength);
               break;
            case 6:
                if (isTianQin)
                    lblTQStem6 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem6 = strengthText(strength);
                else
                    lblLowerStem6 = strengthText(strength);
               break;
            case 7:
                if (isTianQin)
                    lblTQStem7 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem7 = strengthText(strength);
                else
                    lblLowerStem7 = strengthText(strength);
               break;
            case 8:
                if (isTianQin)
                    lblTQStem8 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem8 = strengthText(strength);
                else
                    lblLowerStem8 = strengthText(strength);
               break;
            case 9:
                if (isTianQin)
                    lblTQStem9 = strengthText(strength);
                else if (isUpperStem)
                    lblUpperStem9 = strengthText(strength);
                else
                    lblLowerStem9 = strengthText(strength);
               break;
        }
    }

    /// <summary>
    /// Turns a twelve-phase number from 1 to 12 into its name, in order from 长生 to 养. 0 or any
    /// other value gives an empty string, which is the result when stemStrength finds no entry.
    /// </summary>
    private string strengthText(int strength)
    {
        string text = "";
        switch (strength)
        {
            case 1:
                text = "长生";
                break;
            case 2:
                text = "沐浴";
                break;
            case 3:
                text = "冠带";
                break;
            case 4:
                text = "临官";
                break;
            case 5:
                text = "帝旺";
                break;
            case 6:
                text = "衰";
                break;
            case 7:
                text = "病";
                break;
            case 8:
                text = "死";
                break;
            case 9:
                text = "墓";
                break;
            case 10:
                text = "绝";
                break;
            case 11:
                text = "胎";
                break;
            case 12:
                text = "养";
                break;
        }
        return text;
    }

    /// <summary>
    /// Looks up the twelve-phase number of a stem in a palace. Palaces 1, 3, 9 and 7 have one value
    /// each; the corner palaces 8, 4, 2 and 6 depend on the cycle. Example: stem 1 in palace 8
    /// gives 4 (临官) in the yang cycle and 3 (冠带) in the yin cycle. Stems 3 and 5 have identical
    /// rows, as do stems 4 and 6. An unlisted stem or palace, such as palace 5, returns 0.
    /// </summary>
    private int stemStrength(int numeral, int palace, bool isYangCycle)
    {
        var strength = 0;
        switch (numeral)
         {
            case 1:
                switch (palace)
                {
                    case 1:
                        strength = 2;
                        break;
                    case 3:
                        strength = 5;
                        break;
                    case 9:
                        strength = 8;
                        break;
                    case 7:
                        strength = 11;
                        break;
                    case 8:
                        strength = isYangCycle ? 4 : 3;
                        break;
                    case 4:
                        strength = isYangCycle ? 7 : 6;
                        break;
                    case 2:
                        strength = isYangCycle ? 9 : 10;
                        break;
                    case 6:
                        strength = isYangCycle ? 12 : 1;
                        break;
                }
                break;
            case 2:
                switch (palace)
                {
                    case 1:
                        strength = 7;
                        break;
                    case 3:
                        strength = 4;
                        break;
                    case 9:
                        strength = 1;
                        break;
                    case 7:
                        strength = 10;
                        break;
                    case 8:
                        strength = isYangCycle ? 5 : 6;
                        break;
                    case 4:
                        strength = isYangCycle ? 2 : 3;
                        break;
                    case 2:
                        strength = isYangCycle ? 12 : 11;
                        break;
                    case 6:
                        strength = isYangCycle ? 9 : 8;
                        break;
                }
                break;
            case 3:
                switch (palace)
                {
                    case 1:
                        strength = 11;
                        break;
                    case 3:
                        strength = 2;
                        break;
                    case 9:
                        strength = 5;
                        break;
                    case 7:
                        strength = 8;
                        break;
                    case 8:
                        strength = isYangCycle ? 1 : 12;
                        break;
                    case 4:
                        strength = isYangCycle ? 4 : 3;
                        break;
                    case 2:
                        strength = isYangCycle ? 6 : 7;
                        break;
                    case 6:
                        strength = isYangCycle ? 9 : 10;
                        break;
                }
                break;
            case 4:
                switch (palace)
                {
                    case 1:
                        strength = 10;
                        break;
                    case 3:
                        strength = 7;
                        break;
                    case 9:
                        strength = 4;
                        break;
                    case 7:
                        strength = 1;
                        break;
                    case 8:
                        strength = isYangCycle ? 8 : 9;
                        break;
                    case 4:
                        strength = isYangCycle ? 5 : 6;
                        break;
                    case 2:
                        strength = isYangCycle ? 3 : 2;
                        break;
                    case 6:
                        strength = isYangCycle ? 12 : 11;
                        break;
                }
                break;
            case 5:
                switch (palace)
                {
                    case 1:
                        strength = 11;
                        break;
                    case 3:
                        strength = 2;
                        break;
                    case 9:
                        strength = 5;
                        break;
                    case 7:
                        strength = 8;
                        break;
                    case 8:
                        strength = isYangCycle ? 1 : 12;
                        break;
                    case 4:
                        strength = isYangCycle ? 4 : 3;
                        break;
                    case 2:
                        strength = isYangCycle ? 6 : 7;
                        break;
                    case 6:
                        strength = isYangCycle ? 9 : 10;
                        break;
                }
                break;
            case 6:
                switch (palace)
                {
                    case 1:
                        strength = 10;
                        break;
                    case 3:
                        strength = 7;
                        break;
                    case 9:
                        strength = 4;
                        break;
                    case 7:
                        strength = 1;
                        break;
                    case 8:
                        strength = isYangCycle ? 8 : 9;
                        break;
                    case 4:
                        strength = isYangCycle ? 5 : 6;
                        break;
                    case 2:
                        strength = isYangCycle ? 3 : 2;
                        break;
                    case 6:
                        strength = isYangCycle ? 12 : 11;
                        break;
                }
                break;
            case 7:
                switch (palace)
                {
                    case 1:
                        strength = 8;
                        break;
                    case 3:
                        strength = 11;
                        break;
                    case 9:
                        strength = 2;
                        break;
                    case 7:
                        strength = 5;
                        break;
                    case 8:
                        strength = isYangCycle ? 10 : 9;
                        break;
                    case 4:
                        strength = isYangCycle ? 1 : 12;
                        break;
                    case 2:
                        strength = isYangCycle ? 3 : 4;
                        break;
                    case 6:
                        strength = isYangCycle ? 6 : 7;
                        break;
                }
                break;
            case 8:
                switch (palace)
                {
                    case 1:
                        strength = 1;
                        break;
                    case 3:
                        strength = 10;
                        break;
                    case 9:
                        strength = 7;
                        break;
                    case 7:
                        strength = 4;
                        break;
                    case 8:
                        strength = isYangCycle ? 11 : 12;
                        break;
                    case 4:
                        strength = isYangCycle ? 9 : 8;
                        break;
                    case 2:
                        strength = isYangCycle ? 6 : 5;
                        break;
                    case 6:
                        strength = isYangCycle ? 3 : 2;
                        break;
                }
                break;
            case 9:
                switch (palace)
                {
                    case 1:
                        strength = 5;
                        break;
                    case 3:
                        strength = 8;
                        break;
                    case 9:
                        strength = 11;
                        break;
                    case 7:
                        strength = 2;
                        break;
                    case 8:
                        strength = isYangCycle ? 7 : 6;
                        break;
                    case 4:
                        strength = isYangCycle ? 10 : 9;
                        break;
                    case 2:
                        strength = isYangCycle ? 12 : 1;
                        break;
                    case 6:
                        strength = isYangCycle ? 3 : 4;
                        break;
                }
                break;
            case 10:
                switch (palace)
                {
                    case 1:
                        strength = 4;
                        break;
                    case 3:
                        strength = 1;
                        break;
                    case 9:
                        strength = 10;
                        break;
                    case 7:
                        strength = 7;
                        break;
                    case 8:
                        strength = isYangCycle ? 2 : 3;
                        break;
                    case 4:
                        strength = isYangCycle ? 11 : 12;
                        break;
                    case 2:
                        strength = isYangCycle ? 9 : 8;
                        break;
                    case 6:
                        strength = isYangCycle ? 6 : 5;
                        break;
                }
                break;
        }
        return strength;
    }
    /// <summary>
    /// Finds the palace that holds the duty door and walks the secret stems from it. The walk
    /// starts at that palace, or at palace 5 when that palace's lower stem is the hour stem
    /// (jiaziHour for a Jia hour). It takes nine steps, adding one to the secret stem each time
    /// with 10 wrapping to 1, while the palace number rises through 1–9 in the yang cycle or falls
    /// in the yin cycle. The value for palace 5 goes to Tian Qin; the others become the palace
    /// secret-stem labels.
    /// </summary>
    private void DisplaySecretStems (Dictionary<int, PalaceParameters> resultPalaces, 
                                    bool isYangCycle,
                                    ref Dictionary<int, int> palaceSecretStem) 
    {
        var isZhiShiMenPalace = false;
        
        // If more than one palace holds ZhiShiDoor, the last one wins. Palace 5 is skipped.
        for (int i =1; i <= 9; i++)
        // for the palace which holds the zhishi door
        if ((i != 5) && resultPalaces[i].door == ZhiShiDoor)
        {
            ZhiShiDoorPalace = i;
            if (resultPalaces[i].stemLower == (baziParams.hourUpper == 1 ? baziParams.jiaziHour : baziParams.hourUpper))
                isZhiShiMenPalace = true;
        }
        
        var zhiShiMenPalace = ZhiShiDoorPalace;
        // The walk starts from the hour stem converted to the secret-stem scale.
        var secretStem = GetTranslatedSecretStem(baziParams.hourUpper);
        var Pal5Palace = 5;

        // Yang example: starting at palace 7 with secret stem 7, palaces 7, 8 and 9 get 7, 8 and
        // 9, then both counters wrap, so palace 1 gets 1 and so on up to palace 6 with 6. Yin
        // example: starting at palace 3 with 2 gives 3→2, 2→3, 1→4, then palace 9→5. From a start
        // in 1–9, the nine steps reach nine different palaces, so Add never meets a duplicate key.
        for (int i = 1; i <= 9; i++)
        {
            if (isYangCycle)
            { 
                if (zhiShiMenPalace == 10)
                    zhiShiMenPalace = 1;
                if (Pal5Palace == 10)
                    Pal5Palace = 1;
                if (secretStem == 10)
                    secretStem = 1;
                palaceSecretStem.Add((isZhiShiMenPalace ? Pal5Palace : zhiShiMenPalace),  secretStem);
            }
            else
            { 
                if (zhiShiMenPalace == 0)
                    zhiShiMenPalace = 9;
                if (Pal5Palace == 0)
                    Pal5Palace = 9;
                if (secretStem == 10)
                    secretStem = 1;
                palaceSecretStem.Add((isZhiShiMenPalace ? Pal5Palace : zhiShiMenPalace),  secretStem);
            }
            if (isYangCycle)
            { 
                secretStem++;
                zhiShiMenPalace++;
                Pal5Palace++;
            }
            else
            { 
                secretStem++;
                zhiShiMenPalace--;
                Pal5Palace--;      
            }
        }

        // Ordered by palace. Key 5 goes to the Tian Qin secret label at TianQinPalace, and its
        // number to TianQinSecretStem, which the grave, punishment and push-out checks compare
        // against.
        var sortedPalaceSecretStems = palaceSecretStem.OrderBy(sorted => sorted.Key);
        foreach (var sortedPS in sortedPalaceSecretStems)
        {
            var message = GetSecretStemText(sortedPS.Value);
            if (sortedPS.Key == 5)
            {
                lblSecretTQStem[TianQinPalace] = message;
                TianQinSecretStem = sortedPS.Value;
            }
            else
            {
                lblSecretStem[sortedPS.Key] = message;
            }
        }
    }

    /// <summary>
    /// Names a secret-stem number from 1 to 9, in walk order: 戊, 己, 庚, 辛, 壬, 癸, 丁, 丙, 乙. This scale
    /// differs from the 1–10 visible-stem index. 0 or any other value gives an empty string.
    /// </summary>
    private string GetSecretStemText(int TianGan)
    {
        string message = "";
        switch (TianGan)
        {
            case 1:
                message = "戊";
                break;
            case 2:
                message = "己";
                break;
            case 3:
                message = "庚";
                break;
            case 4:
                message = "辛";
                break;
            case 5:
                message = "壬";
                break;
            case 6:
                message = "癸";
                break;
            case 7:
                message = "丁";
                break;
            case 8:
                message = "丙";
                break;
            case 9:
                message = "乙";
                break;
        }
        return message;
    }

    /// <summary>
    /// Converts a visible stem index to the secret-stem scale so that the walk starts at the hour
    /// stem; for example, 4 becomes 7, and both are 丁. Stem 1 is converted through jiaziHour; if
    /// jiaziHour is 0, the result is 0.
    /// </summary>
    private int GetTranslatedSecretStem (int TianGan)
    {
        int secretStem = 0;
        switch (TianGan)
        {
            case 1:
                secretStem = GetTranslatedSecretStem(baziParams.jiaziHour);
                break;
            case 2:
                secretStem = 9;
                break;
            case 3:
                secretStem = 8;
                break;
            case 4:
                secretStem = 7;
                break;
            case 5:
                secretStem = 1;
                break;
            case 6:
                secretStem = 2;
                break;
            case 7:
                secretStem = 3;
                break;
            case 8:
                secretStem = 4;
                break;
            case 9:
                secretStem = 5;
                break;
            case 10:
                secretStem = 6;
                break;
        }
        return secretStem;
    }
    

 
    /// <summary>
    /// Turns on the frame over the bazi image. A Jia hour shows 天显时格; every other qualifying
    /// pairing shows 七杀.
    /// </summary>
    private void ShowHourDayRect(bool jiaHr = false)
    {
        ShowRectOnHourDayPillar = true;
        lblHourDayMessage = jiaHr ? "天显时格" : "七杀";
    }

    /// <summary>
    /// Render-mode attribute applied to Home; it selects interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

}
