using PuppeteerSharp;

namespace ObriVan.Tests;

[Collection("chart site")]
public class PlotChartTests(ChartSiteFixture site)
{
    /// <summary>
    /// Sets Home's pickers as a user would, clicks Plot Chart and waits for the spinner to go.
    /// Returns every overlay label keyed by its "left,top" position, with "-" after a struck one.
    /// </summary>
    private async Task<Dictionary<string, string>> PlotAsync(IPage page, int year, int month, int day, int hour, int minute)
    {
        for (var attempt = 0; ; attempt++)
        {
            var selects = await page.QuerySelectorAllAsync("select");
            int[] values = [year, month, day, hour, minute];
            for (var i = 0; i < values.Length; i++)
                await selects[i].SelectAsync(values[i].ToString());
            await page.ClickAsync("button.btn-primary");
            try { await page.WaitForSelectorAsync(".loading-overlay", new WaitForSelectorOptions { Timeout = 2000 }); break; }
            catch (WaitTaskTimeoutException) when (attempt < 5) { } // the circuit was not up yet
        }
        await page.WaitForSelectorAsync(".loading-overlay", new WaitForSelectorOptions { Hidden = true, Timeout = 60000 });
        var labels = await page.EvaluateFunctionAsync<Dictionary<string, string>>(@"() => {
            const out = {};
            for (const el of document.querySelectorAll('.chart-wrapper div')) {
                const key = parseInt(el.style.left) + ',' + parseInt(el.style.top) + (el.classList.contains('strike') ? '-' : '');
                out[key] = el.textContent.trim();
            }
            return out; }");
        return labels;
    }

    private static readonly Dictionary<string, Dictionary<string, string>> Plotted = new();

    /// <summary>Plots a date (zone UTC+8) in a fresh page; each date is plotted once per run.</summary>
    private async Task<Dictionary<string, string>> OverlayAsync(int year, int month, int day, int hour, int minute = 0)
    {
        var key = $"{year}-{month}-{day} {hour}:{minute}";
        if (!Plotted.TryGetValue(key, out var labels))
        {
            await using var page = await OpenHomeAsync();
            Plotted[key] = labels = await PlotAsync(page, year, month, day, hour, minute);
        }
        return labels;
    }

    private async Task<IPage> OpenHomeAsync()
    {
        var page = await site.Browser.NewPageAsync();
        await page.GoToAsync(site.AppUrl, WaitUntilNavigation.Networkidle0);
        return page;
    }

    // 2026-02-08 09:00: hour 丁巳, day 癸丑, month 庚寅, year 丙午; yang 8; duty door 杜门 in palace 7;
    // stars by palace (upper/lower stem): 4 戊/癸, 9 壬/己, 2 癸/辛, 3 庚/壬, 7 己/乙, 8 丙/戊, 1 乙/庚,
    // 6 辛/丙 with 天禽 carrying 丁; horse 亥 in palace 6.
    [Fact]
    public async Task PlotChartShowsTheChartWithItsOverlay()
    {
        await using var page = await OpenHomeAsync();
        var labels = await PlotAsync(page, 2026, 2, 8, 9, 0);

        var sources = await page.EvaluateExpressionAsync<string[]>("[...document.querySelectorAll('img')].map(i => i.src)");
        Assert.Equal(3, sources.Count(src => src.StartsWith("data:image/png;base64,")));
        Assert.Equal("胎", labels["442,208"]);       // 壬 over palace 9
        Assert.Equal("衰", labels["624,278"]);       // 辛 under palace 2
        Assert.Equal("日干", labels["604,162"]);     // 癸 over palace 2
        Assert.Equal("月干", labels["240,362"]);     // 庚 over palace 3
        Assert.Equal("太岁", labels["240,562"]);     // 丙 over palace 8
        Assert.Equal("时干", labels["488,562"]);     // 丁 carried by 天禽 in palace 6
        Assert.Equal("STRONG", labels["174,166"]);  // 寅 month: palaces 3 and 4 strong, 8 and 2 weak
        Assert.Equal("STRONG", labels["174,368"]);
        Assert.Equal("WEAK", labels["174,570"]);
        Assert.Equal("WEAK", labels["537,166"]);
        Assert.Equal("七杀", labels["67,4"]);        // 丁 hour on a 癸 day
    }

    [Fact]
    public async Task StemStrengthsInCornerPalacesFollowTheCycle()
    {
        var yang = await OverlayAsync(2026, 2, 8, 9);      // 戊 over palace 4, yang: 临官
        var yin = await OverlayAsync(2026, 7, 15, 14, 30); // 庚 over palace 4, yin: 养 (yang would give 长生)

        Assert.Equal("临官", yang["266,208"]);
        Assert.Equal("养", yin["266,208"]);
    }

    [Fact]
    public async Task DayVoidPalacesAreMarked()
    {
        string[] marks = ["255,513", "256,313", "256,111", "437,111", "617,112", "617,313", "438,513", "617,513"];
        var guiChou = await OverlayAsync(2026, 2, 8, 9);  // 癸丑 day: void 寅卯, palaces 8 and 3
        var xinChou = await OverlayAsync(2026, 1, 27, 4); // 辛丑 day: void 辰巳, palace 4
        var jiaZi = await OverlayAsync(2026, 4, 20, 15);  // 甲子 day: void 戌亥, palace 6

        Assert.Equal(["255,513", "256,313"], marks.Where(guiChou.ContainsKey));
        Assert.Equal(["256,111"], marks.Where(xinChou.ContainsKey));
        Assert.Equal(["617,513"], marks.Where(jiaZi.ContainsKey));
    }

    // Secret stems of 2026-02-08 09:00 walk from the duty door's palace 7 with the hour stem 丁:
    // 7 丁, 8 丙, 9 乙, 1 戊, 2 己, 3 庚, 4 辛, 5 (天禽) 壬, 6 癸.
    [Fact]
    public async Task GravesAndPunishmentsComeFromVisibleAndSecretStems()
    {
        var labels = await OverlayAsync(2026, 2, 8, 9);

        Assert.Equal("辛", labels["19,132"]);     // palace 4 grave: 辛 only as a secret stem
        Assert.Equal("壬", labels["39,132-"]);
        Assert.Equal("入墓", labels["59,132"]);
        Assert.Equal("癸", labels["39,153"]);     // palace 4 punishment: 癸 visible below
        Assert.Equal("六邢", labels["59,152"]);
        Assert.Equal("乙", labels["653,134-"]);   // palace 2 grave: 癸 visible above
        Assert.Equal("癸", labels["673,134"]);
        Assert.Equal("己", labels["673,154"]);    // palace 2 punishment: 己 only as a secret stem
        Assert.Equal("六邢", labels["692,154"]);
        Assert.Equal("六邢", labels["376,86-"]);  // no 辛 in palace 9
    }

    [Fact]
    public async Task SecretStemsWalkFromTheDutyDoorOrFromPalaceFive()
    {
        // Yin 5, 2026-07-15 14:30: 杜门 in palace 4, hour stem 癸, walking down: 4 癸, 3 丁, 2 丙,
        // 1 乙, ... 5 壬 beside 天禽 in palace 7.
        var fromDoor = await OverlayAsync(2026, 7, 15, 14, 30);
        // Yin 9, 2026-06-21 18:00: 开门 in palace 3 stands on the hour stem 丁, so the walk counts
        // from palace 5: 5 丁 (beside 天禽 in palace 1), 4 丙, 3 乙, 2 戊, 1 己.
        var fromFive = await OverlayAsync(2026, 6, 21, 18);

        Assert.Equal(["癸", "丁", "丙", "乙", "壬"], new[] { "270,180", "270,380", "631,180", "450,580", "512,380" }.Select(k => fromDoor[k]));
        Assert.Equal(["丁", "丙", "乙", "戊", "己"], new[] { "330,580", "270,180", "270,380", "631,180", "450,580" }.Select(k => fromFive[k]));
    }

    [Fact]
    public async Task DutyDoorIsReadFromTheDetailsBox()
    {
        // 2026-03-12 18:00: the details box names JinngMen (景门), which stands in palace 1, so the
        // walk starts there with the hour stem 乙: 1 乙, 2 戊, 5 辛 beside 天禽 in palace 1.
        var labels = await OverlayAsync(2026, 3, 12, 18);

        Assert.Equal(["乙", "戊", "辛"], new[] { "450,580", "631,180", "330,580" }.Select(k => labels[k]));
    }

    [Fact]
    public async Task HourAndDayPillarsAreFramedOnlyForTheirPatterns()
    {
        var jiaHour = await OverlayAsync(2026, 1, 15, 0);      // 甲子 hour
        var gui = await OverlayAsync(2026, 7, 15, 14, 30);     // 癸 hour on a 庚 day: no pattern

        Assert.Equal("天显时格", jiaHour["67,4"]);
        Assert.False(gui.ContainsKey("67,4"));
    }

    [Fact]
    public async Task JiaHourTagGoesToTianQinWhenItCarriesTheHiddenStem()
    {
        // 2026-01-15 00:00, 甲子 hour hides under 戊, which 天禽 carries into palace 2 over 丁.
        var labels = await OverlayAsync(2026, 1, 15, 0);

        Assert.Equal("时干", labels["488,162"]);
        Assert.Equal("", labels["604,162"]);
    }

    [Fact]
    public async Task HorseInPalaceSixPushesOutTheFirstVisibleStemOfItsChain()
    {
        var labels = await OverlayAsync(2026, 2, 8, 9); // 辛 in palace 4 is secret only, 癸 is visible

        Assert.Equal(["40,153"], labels.Where(l => l.Value == "X").Select(l => l.Key));
    }

    [Fact]
    public async Task HorseInPalaceFourPushesOutPastASecretOnlyXin()
    {
        // 2026-01-02 06:00: horse 巳 in palace 4; palace 4 holds 癸/戊 with 辛 only as secret stem,
        // palace 6 holds 丁/庚: the punished 癸 is pushed out.
        var labels = await OverlayAsync(2026, 1, 2, 6);

        Assert.Equal(["40,153"], labels.Where(l => l.Value == "X").Select(l => l.Key));
    }

    [Fact]
    public async Task HorseInPalaceTwoPushesOutPastASecretOnlyGeng()
    {
        // 2026-01-27 04:00: horse 申 in palace 2; palace 8 holds 乙/乙 with 庚 only as secret stem,
        // palace 2 holds 庚/庚 and 天禽 with 癸: the grave's 癸 is pushed out.
        var labels = await OverlayAsync(2026, 1, 27, 4);

        Assert.Equal(["674,135"], labels.Where(l => l.Value == "X").Select(l => l.Key));
    }

    [Fact]
    public async Task FailedChartLeavesThePageUsable()
    {
        await using var page = await OpenHomeAsync();
        var failed = await PlotAsync(page, 2026, 2, 30, 9, 0); // no 30 Feb on the chart site

        Assert.Empty(failed);
        Assert.Empty(await page.QuerySelectorAllAsync("img[src^='data:']"));
        Assert.StartsWith("Error generating chart: ", await page.EvaluateExpressionAsync<string>("document.querySelector('.alert-danger')?.textContent ?? ''"));
        var labels = await PlotAsync(page, 2026, 2, 8, 9, 0);
        Assert.Equal("胎", labels["442,208"]);
    }
}
