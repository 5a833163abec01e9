/*
 * Walks each part of the library through its public calls, one short test per job. The jobs are
 * scenario, event, fragment and object files, step trees, per-screen taps and skins, template
 * search, site maps, project sync packs, the conveyor, playback wrappers, step rules, text banks,
 * run advice and resolution profiles. Most tests send data through a Serialize and Deserialize
 * pair and check that the normalised values survive. The helpers at the end give shared fixtures:
 * TempDir for the sync pack, SearchFrames for RGB frames in memory, and SiteMaps for a three-page
 * navigation chain.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text.Json;
using EvvoVio.Core;

namespace EvvoVio.Core.Tests;

/// <summary>Один короткий тест на каждую работу из списка JOBS.md, через публичные вызовы библиотеки.</summary>
public class JobTests
{
    /// <summary>
    /// A scenario with only BaseWidth and BaseHeight must take its resolution profile from them.
    /// Null lists must come back empty, not null.
    /// </summary>
    [Fact]
    public void Job01_ScenarioFile_FillsListsAndTakesProfileFromBaseSize()
    {
        // Children is null on purpose, so that loading has to fill it.
        const string json = """
        { "BaseWidth": 1080, "BaseHeight": 2400, "EntryFunctionId": "main",
          "Functions": [ { "Id": "main", "Name": "Main",
            "Steps": [ { "Type": "For", "IterationCount": 2, "Children": null } ] } ] }
        """;
        var scenario = ScenarioJson.Deserialize(json);

        // The name expresses the long side per 9 of the short one: 2400 / 1080 · 9 = 20, hence
        // 20:9.
        Assert.Equal("1080x2400", scenario.ResolutionProfile.Key);
        Assert.Equal("1080×2400 · 20:9", scenario.ResolutionProfile.Name);
        Assert.NotNull(scenario.Steps);
        var step = scenario.Functions[0].Steps[0];
        Assert.Empty(step.Children);
        Assert.Empty(step.ProfileTaps);

        // Step types are written by name, and the iteration count and profile survive a round
        // trip.
        var saved = ScenarioJson.Serialize(scenario);
        Assert.Contains("\"Type\": \"For\"", saved);
        var again = ScenarioJson.Deserialize(saved);
        Assert.Equal(2, again.Functions[0].Steps[0].IterationCount);
        Assert.Equal("1080x2400", again.ResolutionProfile.Key);
    }

    /// <summary>
    /// The SwitchPage step has no page, so Validate reports it. FollowSitePath names its page and
    /// passes. Neither step needs screen capture.
    /// </summary>
    [Fact]
    public void Job02_ScenarioCheck_ReportsPageProblemAndCaptureNeed()
    {
        const string json = """
        { "EntryFunctionId": "main", "Functions": [ { "Id": "main", "Name": "Main", "Steps": [
            { "Type": "SwitchPage" },
            { "Type": "FollowSitePath", "PageId": "shop" } ] } ] }
        """;
        var scenario = ScenarioJson.Deserialize(json);

        // The problem is tagged with the function name and the step's 1-based position, here
        // Main.1.
        Assert.Equal(["Main.1: не выбрана страница схемы."], ScenarioValidator.Validate(scenario));
        Assert.False(ScenarioValidator.RequiresScreenCapture(scenario));

        // Adding a FindObject step with an object reference makes capture necessary.
        scenario.Functions[0].Steps.Add(new ScenarioStep { Type = ScenarioStepType.FindObject, ObjectRefId = "coin" });
        Assert.True(ScenarioValidator.RequiresScreenCapture(scenario));
    }

    [Fact]
    public void Job03_StepTree_FlattensFindsParentsAndCopies()
    {
        var inner = new ScenarioStep { Type = ScenarioStepType.Click, X = 5, Y = 6 };
        var other = new ScenarioStep { Type = ScenarioStepType.Wait, DurationMs = 300 };
        var branch = new ScenarioStep
        {
            Type = ScenarioStepType.If,
            Children = [inner],
            ElseChildren = [other]
        };
        // Two roots: a comment, and an If with one then-child and one else-child.
        var roots = new ObservableCollection<ScenarioStep> { new() { Type = ScenarioStepType.Comment }, branch };

        // Flatten walks depth-first, each parent before its then-children and then its
        // else-children. It sets the display depth and the else flag on each row.
        var rows = ScenarioTree.Flatten(roots);
        Assert.Equal([roots[0], branch, inner, other], rows);
        Assert.Equal(1, inner.DisplayDepth);
        Assert.True(other.DisplayIsElse);
        // The caller assigns DisplayNumber, as the example program does from the row index. At
        // depth 1 the title gets two leading dots.
        other.DisplayNumber = 4;
        Assert.Equal("··#4", other.DisplayTitle);
        // Else-branch rows get an "else · " prefix in their details.
        Assert.Equal("else · Wait  300 мс", other.DisplayDetails);

        // TryFindParent returns the exact list that holds the step, here ElseChildren, and the
        // step's index in it.
        Assert.True(ScenarioTree.TryFindParent(roots, other, out var parent, out var index));
        Assert.Same(branch.ElseChildren, parent);
        Assert.Equal(0, index);
        Assert.True(ScenarioTree.IsDescendantOf(branch, other));
        // TopLevelOf drops inner because its ancestor branch is also in the input.
        Assert.Equal([branch], ScenarioTree.TopLevelOf([inner, branch]));

        // Clone is deep: changing the copy's child leaves the original X at 5, and the else-child
        // is a new object.
        var copy = branch.Clone();
        copy.Children[0].X = 99;
        Assert.Equal(5, inner.X);
        Assert.NotSame(branch.ElseChildren[0], copy.ElseChildren[0]);
    }

    [Fact]
    public void Job04_ProfileTaps_StoreFindAndPlayPerScreen()
    {
        var step = new ScenarioStep { Type = ScenarioStepType.Click, X = 1, Y = 2 };
        // NormalizeProfileKey trims the key and turns × into a plain x.
        Assert.Equal("1152x864", ScenarioStep.NormalizeProfileKey(" 1152×864 "));

        // "1152×864" and "1152X864" normalise to the same key, so the second call overwrites: one
        // tap, at 11,21.
        step.UpsertProfileTap("1152×864", 10, 20);
        step.UpsertProfileTap("1152X864", 11, 21);
        Assert.Single(step.ProfileTaps);
        // An asterisk is also accepted as the separator when looking a tap up.
        Assert.Equal(11, step.FindProfileTap("1152*864").X);

        // A stored tap for the profile takes priority over the step's own coordinates.
        Assert.True(step.TryPlayPoint("1152x864", out var x, out var y));
        Assert.Equal((11, 21), (x, y));

        // ClearKeyStatus resets IsKey. A profile with no stored tap falls back to the step's X and
        // Y.
        step.IsKey = true;
        step.ClearKeyStatus();
        Assert.False(step.IsKey);
        Assert.True(step.TryPlayPoint("720x1600", out x, out y));
        Assert.Equal((1, 2), (x, y));
    }

    [Fact]
    public void Job05_EventFile_NormalisesReferencesAndKeepsEmptyFrames()
    {
        // References repeat the id "a" in a different case under one Kind, reuse it under another
        // Kind, and include a blank id. Fragments holds "F1", which matches FragmentId "f1" only
        // when case is ignored.
        const string json = """
        { "ResolutionProfile": { "Width": 720, "Height": 1600 },
          "Samples": [ { "Kind": "Color", "ColorTolerance": 0 } ],
          "ObjectReferences": [ { "Id": "a", "Kind": "Object" }, { "Id": "A", "Kind": "Object" },
                                { "Id": "a", "Kind": "Folder" }, { "Id": " " } ],
          "FragmentId": "f1", "FragmentName": "First", "Fragments": [ { "Id": "F1" }, { "Id": "f2" } ] }
        """;
        var evt = EventJson.Deserialize(json);

        // The case-only duplicate and the blank reference are dropped. The same id under Folder is
        // kept.
        Assert.Equal(["Object:a", "Folder:a"], evt.ObjectReferences.Select(r => $"{r.Kind}:{r.Id}"));
        // A Color sample saved with tolerance 0 is read back as 24.
        Assert.Equal(24, evt.Samples[0].ColorTolerance);
        // FragmentId takes the spelling "F1" from the Fragments list, and no extra entry is added
        // for it.
        Assert.Equal(["F1", "f2"], evt.Fragments.Select(f => f.Id));
        Assert.Equal("F1", evt.FragmentId);

        // The first empty frame stored also becomes EmptyFrameFile.
        EmptyFrameLayout.Upsert(evt, "720x1600", "empty-a.png");
        EmptyFrameLayout.Upsert(evt, "1080x2400", "empty-b.png");
        var again = EventJson.Deserialize(EventJson.Serialize(evt));
        Assert.Equal(["Object:a", "Folder:a"], again.ObjectReferences.Select(r => $"{r.Kind}:{r.Id}"));
        // Keys come back in a different order from the one they were inserted in, and lookup
        // ignores case.
        Assert.Equal(["1080x2400", "720x1600"], EmptyFrameLayout.Keys(again));
        Assert.Equal("empty-b.png", EmptyFrameLayout.FileFor(again, "1080X2400"));
        Assert.Equal("empty-a.png", again.EmptyFrameFile);
        // Removing the frame that EmptyFrameFile mirrors moves the mirror to the remaining frame.
        Assert.Equal("empty-a.png", EmptyFrameLayout.Remove(again, "720x1600"));
        Assert.Equal("empty-b.png", again.EmptyFrameFile);
        // Removing the last frame leaves nothing, and an empty list survives a further round trip.
        Assert.Equal("empty-b.png", EmptyFrameLayout.Remove(again, "1080x2400"));
        Assert.False(EmptyFrameLayout.HasAny(again));
        Assert.Empty(EventJson.Deserialize(EventJson.Serialize(again)).EmptyFrames);
    }

    [Fact]
    public void Job06_FragmentFile_SkinsUpsertApplyAndRemove()
    {
        // The blank Id is replaced with a fresh 32-character one and the name is trimmed.
        // References collapse "o1"/"O1" and drop the empty id.
        const string json = """
        { "Id": "", "Name": "  Chest ", "ObjectReferences": [ { "Id": "o1" }, { "Id": "O1" }, { "Id": "" } ] }
        """;
        var fragment = FragmentJson.Deserialize(json);
        Assert.Single(fragment.ObjectReferences);
        Assert.Equal("Chest", fragment.Name);
        Assert.Equal(32, fragment.Id.Length);

        var source = new SiteEvent
        {
            ScreenshotFile = "shot.png",
            WorkRect = new SiteRect { X = 10, Y = 10, W = 100, H = 100 },
            ExcludeRects = [new SiteRect { X = 20, Y = 20, W = 8, H = 8 }]
        };
        // The first skin stored also sets the fragment's top-level profile and screenshot.
        FragmentLayout.Upsert(fragment, "720x1600", source);
        Assert.Equal("720x1600", fragment.ResolutionProfile.Key);
        Assert.Equal("shot.png", fragment.ScreenshotFile);

        var loaded = FragmentJson.Deserialize(FragmentJson.Serialize(fragment));
        // The probe starts with whole-screen search on, so that ApplyTo can be seen to turn it
        // off.
        var probe = new SiteEvent { SearchWholeScreen = true };
        // A matching skin (key case ignored) turns whole-screen search off. It copies the work
        // rect and the exclusions into new objects, not shared ones.
        FragmentLayout.ApplyTo(probe, loaded, "720X1600");
        Assert.False(probe.SearchWholeScreen);
        Assert.Equal(100, probe.WorkRect.W);
        Assert.Single(probe.ExcludeRects);
        Assert.NotSame(loaded.Skins[0].WorkRect, probe.WorkRect);

        // Once the only skin is removed, ApplyTo finds nothing and switches whole-screen search
        // back on.
        Assert.True(FragmentLayout.Remove(loaded, "720x1600"));
        FragmentLayout.ApplyTo(probe, loaded, "720x1600");
        Assert.True(probe.SearchWholeScreen);

        // ObjectSearchSkins starts as null, so Upsert has to create the list. StepObjectSearch
        // keeps skins per step the same way FragmentLayout does per fragment.
        var step = new ScenarioStep { Type = ScenarioStepType.FindObject, ObjectSearchSkins = null! };
        StepObjectSearch.Upsert(step, "1080x2400", source);
        Assert.Equal(["1080x2400"], StepObjectSearch.Keys(step));
        Assert.Equal("shot.png", StepObjectSearch.Find(step, "1080x2400").ScreenshotFile);
        Assert.Equal(["shot.png"], StepObjectSearch.Pngs(step));
        Assert.True(StepObjectSearch.Remove(step, "1080x2400"));
        Assert.Empty(step.ObjectSearchSkins);
    }

    [Fact]
    public void Job07_ObjectFile_NormalisesAndPicksCopyForProfile()
    {
        // The input has a blank Id, a padded name and a tolerance of 95, above the cap.
        const string json = """
        { "Id": " ", "Name": "  Coin ", "Kind": "Color", "PatchWidth": 4, "PatchHeight": 4, "ColorTolerance": 95 }
        """;
        var item = ObjectJson.Deserialize(json);
        Assert.Equal(32, item.Id.Length);
        Assert.Equal("Coin", item.Name);
        // The tolerance is capped at 80, the same cap that event SearchTolerance gets.
        Assert.Equal(80, item.ColorTolerance);
        Assert.True(ObjectJson.IsUsable(item));
        // Serialization is stable: a second round trip gives identical text.
        var again = ObjectJson.Deserialize(ObjectJson.Serialize(item));
        Assert.Equal(ObjectJson.Serialize(item), ObjectJson.Serialize(again));

        var small = new VisualObject { FamilyId = "coin", ProfileKey = "720x1600" };
        var large = new VisualObject { FamilyId = "coin", ProfileKey = "1080x2400" };
        // Pick matches ProfileKey regardless of case. A profile with no copy gives null, with no
        // fallback to another copy.
        Assert.Same(large, ObjectProfile.Pick([small, large], "1080X2400"));
        Assert.Null(ObjectProfile.Pick([small, large], "2456x1600"));

        // Both items claim 720x1600 with different sizes. The first keeps the key and the second
        // is moved to 2456x1600.
        var keys = ObjectProfileRepair.AssignKeys(
        [
            new("a", 100, 100, "720x1600"),
            new("b", 130, 130, "720x1600")
        ]);
        Assert.Equal([("a", "720x1600"), ("b", "2456x1600")], keys);
    }

    [Fact]
    public void Job08_ObjectSearch_FindsTemplateOnFrame()
    {
        // The scene is a 200x100 frame holding a 30x30 square, and the sample is a 24x24 template
        // of that square.
        var (frame, sample) = SearchFrames.SquareScene();
        // FindHits must report exactly one hit, within 2 px of the square's centre at (100, 50).
        var hits = ObjectSearch.FindHits(frame, 200, 100, [sample]);

        var hit = Assert.Single(hits);
        Assert.InRange(hit.X, SearchFrames.CenterX - 2, SearchFrames.CenterX + 2);
        Assert.InRange(hit.Y, SearchFrames.CenterY - 2, SearchFrames.CenterY + 2);

        // FromObject prefixes the id with "object-". It takes the rect size from the patch and
        // copies the colour and the hint point.
        var item = new VisualObject
        {
            Id = "coin", Kind = EventSampleKind.Color, PatchWidth = 6, PatchHeight = 5,
            ColorR = 1, ColorG = 2, ColorB = 3, ColorHint = 9, ColorHintX = 2, ColorHintY = 3
        };
        var fromObject = ObjectSearch.FromObject(item);
        Assert.Equal("object-coin", fromObject.Id);
        Assert.Equal((6, 5), (fromObject.Rect.W, fromObject.Rect.H));
        Assert.Equal((1, 2, 3), (fromObject.ColorR, fromObject.ColorG, fromObject.ColorB));
        Assert.Equal((9, 2, 3), (fromObject.ColorHint, fromObject.ColorHintX, fromObject.ColorHintY));
        Assert.True(ObjectSearch.HasUsableSample(fromObject));
    }

    [Fact]
    public void Job09_SiteMap_RoutesAndSplitsIntoGraphAndSkin()
    {
        var map = SiteMaps.Chain();
        // The exit point is set before the round trip, so the test also checks that it is saved.
        map.ExitPoint = new SiteExitPoint { TapX = 5, TapY = 7 };
        var loaded = SiteMapJson.Deserialize(SiteMapJson.Serialize(map));

        // The route from home to shop goes through bag. Transition ids are written as "from→to".
        var path = SiteMapNavigator.FindPath(loaded, "home", "shop");
        Assert.Equal(["home→bag", "bag→shop"], path.Select(hop => hop.Id));
        Assert.Equal("Buy", SiteMapNavigator.ButtonName(loaded, "shop", "buy"));
        Assert.Equal((5, 7), SiteMapNavigator.ExitTap(loaded));

        var profile = ResolutionProfile.FromSize(720, 1600);
        // The map is split into a page graph and a per-profile skin, and each is serialized on its
        // own.
        var graph = SiteStructurePack.DeserializeGraph(SiteStructurePack.SerializeGraph(SiteStructurePack.ToGraph(loaded)));
        var skin = SiteStructurePack.DeserializeSkin(SiteStructurePack.SerializeSkin(SiteStructurePack.ToSkin(loaded, profile)));
        Assert.Equal("720x1600", skin.ProfileKey);
        // Merge rebuilds a map whose button taps come from the skin and whose pages carry the
        // profile. Routing still works on it.
        var merged = SiteStructurePack.Merge(graph, skin, profile, skinIsDevice: true);
        var buy = SiteMapNavigator.FindButton(merged, "shop", "buy");
        Assert.Equal((40, 50), buy.Tap);
        Assert.Equal("720x1600", merged.Pages[0].ResolutionProfile.Key);
        Assert.Equal(2, SiteMapNavigator.FindPath(merged, "home", "shop").Count);
    }

    [Fact]
    public void Job10_ProjectSettings_RoundTripWithProfile()
    {
        // A size matching a preset takes that preset's name. SyncRevision is kept across the round
        // trip.
        var project = ProjectJson.Deserialize("""{ "Name": "Farm", "ResolutionProfile": { "Width": 2456, "Height": 1600 }, "SyncRevision": 4 }""");
        Assert.Equal("2456x1600", project.ResolutionProfile.Key);
        Assert.Equal("Huawei 2456×1600", project.ResolutionProfile.Name);

        var again = ProjectJson.Deserialize(ProjectJson.Serialize(project));
        Assert.Equal(("Farm", 4, "2456x1600"), (again.Name, again.SyncRevision, again.ResolutionProfile.Key));
    }

    [Fact]
    public void Job11_ProjectSync_ManifestZipUnpackAndDiff()
    {
        // Each TempDir deletes its folder when the using scope ends.
        using var source = new TempDir();
        source.Write("events/a.json", "{}");
        source.Write("objects/coin.png", "png");
        source.Write("notes.txt", "hello");
        // Manifest paths are relative, use forward slashes and are sorted.
        var manifest = ProjectSyncPack.BuildManifest(source.Path);
        Assert.Equal(["events/a.json", "notes.txt", "objects/coin.png"], manifest.Select(f => f.Path));

        using var target = new TempDir();
        var zip = System.IO.Path.Combine(target.Path, "out", "pack.zip");
        // The "out" folder does not exist yet, so CreateZip has to create it.
        ProjectSyncPack.CreateZip(source.Path, zip);
        var unpacked = System.IO.Path.Combine(target.Path, "unpacked");
        var seen = new List<string>();
        // The callback runs once per extracted file, and the unpacked hashes match the source
        // hashes.
        ProjectSyncPack.ExtractZip(zip, unpacked, (rel, _) => seen.Add(rel));
        Assert.Equal(3, seen.Count);
        Assert.Equal(manifest.Select(f => f.Sha256), ProjectSyncPack.BuildManifest(unpacked).Select(f => f.Sha256));
        // A project this small fits in a single batch.
        Assert.Single(ProjectSyncPack.Batches(source.Path));

        source.Write("events/a.json", "{ \"changed\": true }");
        // Diff takes the new manifest first. The edited file shows up both as changed and as
        // removed, and nothing is added.
        var (changed, removed, added) = ProjectSyncPack.Diff(ProjectSyncPack.BuildManifest(source.Path), manifest);
        Assert.Equal(["events/a.json"], changed);
        Assert.Equal(["events/a.json"], removed);
        Assert.Empty(added);
        Assert.StartsWith("Проект 0.0 МБ. Крупнее всего: ", ProjectSyncPack.OversizeMessage(source.Path, 10));

        // The $$ raw string makes {{...}} interpolate KindId while single braces stay literal
        // JSON.
        using var pack = JsonDocument.Parse($$"""
            { "kind": "{{ProjectArchiveDocument.KindId}}", "title": "Farm", "files": { "events/a.json": "e30=", "bad": 5 },
              "fileParts": [] }
            """);
        // Only string entries are kept, so the numeric "bad" is dropped. File lookup ignores case,
        // and the empty fileParts parses.
        Assert.True(ProjectArchiveDocument.TryParse(pack.RootElement, out var document));
        Assert.Equal("Farm", document.Title);
        Assert.Equal("e30=", document.Files["EVENTS/A.JSON"]);
        Assert.Single(document.Files);
        Assert.Empty(document.FileParts);

        // The event archive is read with capitalised property names.
        using var eventPack = JsonDocument.Parse($$"""
            { "Kind": "{{EventArchiveDocument.KindId}}", "RootEventId": "e1", "Files": { "files/a.png": "AA==" } }
            """);
        Assert.True(EventArchiveDocument.TryParse(eventPack.RootElement, out var eventDocument));
        Assert.Equal("e1", eventDocument.RootEventId);

        // Summary counts Changed by leading folder: events 2, scenarios 1. The "other" count and
        // the removed count both come from x.json, the only path outside those folders.
        var diff = new ProjectArchiveDiff { Changed = ["events/a.json", "events/b.json", "scenarios/s.json"], Removed = ["x.json"] };
        Assert.Equal("события: 2 · сценарии: 1 · прочее: 1, удалено файлов: 1", diff.Summary());
    }

    [Fact]
    public void Job12_Conveyor_HomeSlotDueSlotsAndNextWait()
    {
        var conveyor = ConveyorJson.Deserialize(ConveyorJson.Serialize(new Conveyor
        {
            Slots =
            [
                new ConveyorSlot { Id = "home", ScenarioFile = "farm.json" },
                new ConveyorSlot { Id = "hourly", ScenarioFile = "mail.json", IntervalHours = 1 },
                new ConveyorSlot { Id = "twice", ScenarioFile = "gift.json", IntervalHours = 2, DurationHours = 5 }
            ]
        }));
        // A slot with no interval is labelled continuous. The windowed slot shows its duration and
        // then its interval, as hh:mm.
        Assert.Equal("∞ · непрерывно", conveyor.Slots[0].ScheduleLabel);
        Assert.Equal("05:00 · раз в 02:00", conveyor.Slots[2].ScheduleLabel);

        // At 90 minutes the hourly slot is due (60 < 90), but the two-hour slot is not (120 > 90).
        var state = new ConveyorRunState(new SessionClock(DateTime.UtcNow - TimeSpan.FromMinutes(90)));
        var session = new ConveyorSession
        {
            State = state,
            Slots = conveyor.Slots.Select(slot => new ConveyorLiveSlot { Slot = slot, Scenario = new Scenario() }).ToList()
        };
        Assert.Equal("home", session.Home()!.Slot.Id);
        Assert.Equal(["hourly"], session.DueInterrupts().Select(live => live.Slot.Id));

        // Once hourly is marked as passed, nothing is due. The next periodic run is at the
        // 120-minute mark, 30 minutes away.
        state.MarkPassed("hourly");
        Assert.Empty(session.DueInterrupts());
        var wait = session.NextPeriodicWait()!.Value;
        Assert.InRange(wait, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
        // Hours are not wrapped at 24, so 26.5 h and 5 s format as 26:30:05.
        Assert.Equal("26:30:05", SessionClock.Format(TimeSpan.FromHours(26.5) + TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void Job13_Playback_WrapsEventAndFragmentAsOneFunction()
    {
        // FromEvent wraps the event's steps by reference, replaces the blank emoji with a default,
        // and copies the profile. The result validates clean.
        var click = new ScenarioStep { Type = ScenarioStepType.Click, X = 3, Y = 4 };
        var evt = new SiteEvent { Name = "Collect", Emoji = " ", Steps = [click], ResolutionProfile = ResolutionProfile.FromSize(720, 1600) };
        var fromEvent = PlaybackAdapters.FromEvent(evt);
        Assert.Equal("⚡", fromEvent.Emoji);
        Assert.Equal("720x1600", fromEvent.ResolutionProfile.Key);
        Assert.Same(click, fromEvent.Functions.Single().Steps.Single());
        Assert.Empty(ScenarioValidator.Validate(fromEvent));

        var fragment = new Fragment { Name = "Chest", Emoji = "", Steps = [new ScenarioStep { Type = ScenarioStepType.Wait }] };
        // FromFragment points EntryFunctionId at its single function.
        var fromFragment = PlaybackAdapters.FromFragment(fragment);
        Assert.Equal("🧩", fromFragment.Emoji);
        Assert.Equal(fromFragment.EntryFunctionId, fromFragment.Functions[0].Id);
        Assert.Empty(ScenarioValidator.Validate(fromFragment));
    }

    [Fact]
    public void Job14_StepPlaybackRules()
    {
        var wait = new ScenarioStep { Type = ScenarioStepType.Wait };
        // Apply accepts the bounds in either order and stores them low then high. ResolveMs picks
        // a value inside them.
        WaitSpan.Apply(wait, 200, 100);
        Assert.Equal((100, 200), WaitSpan.Bounds(wait));
        Assert.InRange(WaitSpan.ResolveMs(wait), 100, 200);

        var drag = new ScenarioStep { UseScreenCenter = true, DragDirection = DragDirection.Left, DragDistancePx = 100 };
        // The centre of 720x1600 is (360, 800), and 100 px to the left ends at x 260.
        Assert.Equal((360, 800, 260, 800, 100, DragDirection.Left), DragStroke.Resolve(drag, 720, 1600));
        Assert.Equal("Свайп  влево 100px от центр", DragStroke.Describe(drag));

        // Suffix shows the chance. A chance of 0 is treated as always firing.
        var tap = new ScenarioStep { TapChancePercent = 30 };
        Assert.Equal(" · 30%", TapChance.Suffix(tap));
        Assert.True(TapChance.ShouldFire(new ScenarioStep { TapChancePercent = 0 }));

        // In the C# literal, \\N is a backslash plus N, parsed as Enter. The braced names become
        // Select All and Backspace.
        Assert.Equal(
            [InputTokenKind.Char, InputTokenKind.Enter, InputTokenKind.SelectAll, InputTokenKind.Backspace],
            InputSequence.Parse("a\\N{Select All}{bs}").Select(token => token.Kind));
        Assert.Equal("a↵Выделить всё⌫", InputSequence.Describe("a\\N{Select All}{bs}"));

        Assert.True(NumberCompare.Matches(100, PixelComparison.Greater, 34));
        // Choose returns the smallest (3) or the largest (9) value, or the first entry in list
        // order (7).
        var zones = new List<(NumberZone Zone, long Value)> { (new NumberZone(), 7), (new NumberZone(), 3), (new NumberZone(), 9) };
        Assert.Equal(3, NumberCompare.Choose(zones, NumberPickOrder.Smallest)!.Value.Value);
        Assert.Equal(9, NumberCompare.Choose(zones, NumberPickOrder.Largest)!.Value.Value);
        Assert.Equal(7, NumberCompare.Choose(zones, NumberPickOrder.First)!.Value.Value);
    }

    [Fact]
    public void Job15_TextBank_UsableLinesAndFolderIndex()
    {
        // UsableLines trims each line, strips \r and drops blank lines.
        var bank = TextBankJson.Deserialize("""{ "Name": " Greetings ", "Lines": [ " hi ", "", "  ", "hello\r" ] }""");
        Assert.Equal("Greetings", bank.Name);
        Assert.Equal(["hi", "hello"], bank.UsableLines());

        var index = new TextBankIndex { Folders = [new ObjectFolder { Name = "Chat" }, new ObjectFolder { Name = "Mail" }] };
        bank.FolderId = index.Folders[1].Id;
        // The folder index is sent through ScenarioJson.Options. Folder ids are preserved, so the
        // bank's FolderId still finds Mail.
        var loadedIndex = JsonSerializer.Deserialize<TextBankIndex>(JsonSerializer.Serialize(index, ScenarioJson.Options), ScenarioJson.Options)!;
        var loadedBank = TextBankJson.Deserialize(TextBankJson.Serialize(bank));
        Assert.Equal(["Chat", "Mail"], loadedIndex.Folders.Select(folder => folder.Name));
        Assert.Equal("Mail", loadedIndex.Folders.Single(folder => folder.Id == loadedBank.FolderId).Name);
    }

    [Fact]
    public void Job16_RunAdvice_HintsAfterScan()
    {
        // With no hits, the scan gives a not-found hint. With hits, it gives null, unless the last
        // two flags are set, which gives a too-small hint for the trimmed name.
        Assert.StartsWith("Не нашла «Coin» на этом экране.", RunAdvice.FromScan("Coin", false, 0, 0, 255, 32, false, false));
        Assert.Null(RunAdvice.FromScan("Coin", false, 4, 1, 10, 32, false, false));
        Assert.StartsWith("Эталон «Coin» слишком мелкий", RunAdvice.FromScan(" Coin ", false, 4, 1, 10, 32, true, true));
        // The threshold it suggests is above the measured 36.2.
        Assert.Contains("поставьте 38", RunAdvice.FromTapRejected("Ok", 36.2, 30));
        Assert.Equal("⚠  text", RunAdvice.WithMark(" text "));
        // Available keys are listed once after case-insensitive de-duplication and shown with ×.
        Assert.Equal("Нет эталона 720×1600 для «Coin». Есть 1080×2400. Объекты → этот объект → «Снять для этого экрана».",
            RunAdvice.FromMissingScreen("Coin", "720x1600", ["1080x2400", "1080X2400"]));
    }

    [Fact]
    public void Job17_ResolutionProfilesAndFileNames()
    {
        // Six presets are defined.
        Assert.Equal(6, ResolutionProfile.Presets.Count);
        // The missing width is taken from 720 and the height of 1640 is kept. AspectRatio reduces
        // 720:1640 by 40 to 18:41. Name shows 1640 / 720 · 9 = 20.5.
        var profile = ResolutionProfile.Normalize(new ResolutionProfile { Height = 1640 }, 720, 0);
        Assert.Equal(("720x1640", "720×1640 · 20.5:9", "18:41"), (profile.Key, profile.Name, profile.AspectRatio));
        // SameSize ignores the name. Two empty profiles never count as the same size.
        Assert.True(profile.SameSize(ResolutionProfile.FromSize(720, 1640, "other")));
        Assert.False(ResolutionProfile.Empty().SameSize(ResolutionProfile.Empty()));
        // The name is trimmed and the slash becomes an underscore. An all-blank name becomes
        // "item".
        Assert.Equal("a_b", LibraryNames.SanitizeFileName(" a/b "));
        Assert.Equal("item", LibraryNames.SanitizeFileName("   "));
    }
}

/// <summary>Временная папка теста, удаляется после него.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder under the system temp path.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("evvo-tests-").FullName;

    public void Write(string relative, string text)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Parent folders are created, so nested paths such as events/a.json can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Кадры RGB для поиска объектов, собранные в памяти.</summary>
internal static class SearchFrames
{
    /// <summary>
    /// The square's top-left corner is at (85, 35). Half of its 30 px side gives the centre: (100,
    /// 50).
    /// </summary>
    public const int SquareX = 85, SquareY = 35, CenterX = SquareX + 15, CenterY = SquareY + 15;

    public static byte[] Frame(int width, int height, byte r, byte g, byte b)
    {
        // Three bytes per pixel in row-major order; every pixel gets the same colour.
        var rgb = new byte[width * height * 3];
        for (var i = 0; i < rgb.Length; i += 3)
            (rgb[i], rgb[i + 1], rgb[i + 2]) = (r, g, b);
        return rgb;
    }

    public static void Fill(byte[] rgb, int width, int x, int y, int w, int h, byte r, byte g, byte b)
    {
        for (var yy = y; yy < y + h; yy++)
            for (var xx = x; xx < x + w; xx++)
            {
                // Offset of pixel (xx, yy) in a row-major RGB buffer. The rectangle must stay
                // inside the frame, or the index runs past the array.
                var i = (yy * width + xx) * 3;
                (rgb[i], rgb[i + 1], rgb[i + 2]) = (r, g, b);
            }
    }

    /// <summary>200x100 grey frame with a 30x30 black square and a 15x15 red core, and a 24x24 template of the square.</summary>
    public static (byte[] Frame, ObjectSearchSample Sample) SquareScene(byte background = 128)
    {
        // The red core sits 8 px inside the square, both in the frame and in the picture, so the
        // template has the same pattern it is searched against.
        var frame = Frame(200, 100, background, background, background);
        Fill(frame, 200, SquareX, SquareY, 30, 30, 0, 0, 0);
        Fill(frame, 200, SquareX + 8, SquareY + 8, 15, 15, 220, 20, 20);
        var picture = Frame(30, 30, 0, 0, 0);
        Fill(picture, 30, 8, 8, 15, 15, 220, 20, 20);
        // The 30x30 picture is scaled down to a 24x24 template.
        var template = ObjectSearch.ScaleRgb(picture, 30, 30, 24, 24);
        var sample = new ObjectSearchSample("square", 30, 30, template, 0, 0, false, 220, 20, 20, 0, [], 24, 24);
        return (frame, sample);
    }
}

/// <summary>Небольшие карты сайта для тестов навигации.</summary>
internal static class SiteMaps
{
    /// <summary>
    /// Each transition gets the id "page→target" and the same 10x10 rect at (1, 1). The page name
    /// is its id.
    /// </summary>
    public static SitePage Page(string id, params string[] targets) => new()
    {
        Id = id,
        Name = id,
        Transitions = targets.Select(target => new SiteTransition
        {
            Id = $"{id}→{target}", TargetPageId = target, Rect = new SiteRect { X = 1, Y = 1, W = 10, H = 10 }
        }).ToList()
    };

    /// <summary>home → bag → shop, with a Buy button on the shop page.</summary>
    public static SiteMap Chain()
    {
        var shop = Page("shop");
        shop.Buttons.Add(new SiteButton { Id = "buy", Name = "Buy", TapX = 40, TapY = 50 });
        // bag also links back to home, so path search has to cope with a cycle.
        return new SiteMap { HomePageId = "home", Pages = [Page("home", "bag"), Page("bag", "shop", "home"), shop] };
    }
}
