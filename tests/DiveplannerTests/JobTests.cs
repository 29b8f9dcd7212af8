using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Each job as a person runs it: the built program, started with an automation script.
public class JobTests
{
    /// <summary>
    /// Throws when the property is missing, and GetString throws when it is not a string or null,
    /// so a report of the wrong shape fails the test here rather than at the comparison.
    /// </summary>
    static string Text(JsonElement anElement, string aName) => anElement.GetProperty(aName).GetString();

    [Fact]
    public void J1_J4_StartsOnThePageAndTellsItsInformation()
    {
        // The file name holds a space and a non-ASCII letter, so the assert on startupFile checks
        // that it reaches the page through quoting and encoding unchanged.
        string aDocument = Path.Combine(Path.GetTempPath(), "Dive ü.dpd");
        File.WriteAllText(aDocument, "{}");
        var aRun = new Run("report('start.json', { href: location.href, info: JSON.parse(dp.Info()) }); exit();",
            new[] { aDocument, "diveplanner://plan?depth=30" });
        aRun.Wait();
        JsonElement aStart = aRun.Json("start.json"), anInfo = aStart.GetProperty("info");
        // Even with a startup file and URL given, the page loads from the app host with both skip
        // flags; the file and URL reach the page through Info instead.
        Assert.Equal("https://app.diveplanner/index.html?skipDisclaimer&skipLaunch", Text(aStart, "href"));
        Assert.Equal(aRun.DataDirectory, Text(anInfo, "dataDirectory"));
        Assert.True(Directory.Exists(aRun.DataDirectory));
        Assert.Equal(aDocument, Text(anInfo, "startupFile"));
        Assert.Equal("diveplanner://plan?depth=30", Text(anInfo, "startupURL"));
        // A fresh data directory holds no License.json, so Licensing.Level finds nothing kept and
        // answers free.
        Assert.Equal("free", Text(anInfo, "licenseLevel"));
    }

    [Fact]
    public void J2_ALaterLaunchHandsItsDocumentToTheRunningWindow()
    {
        var aHome = Run.NewFolder();
        // With ownData false no data directory is passed, so the program picks its own under the
        // HOME and XDG_DATA_HOME given here; the last assert checks that it made the Diveplanner
        // folder there.
        var aRun = new Run(@"
            chrome.webview.addEventListener('message', function (anEvent) {
                if (anEvent.data.type == 'open') { report('open.json', anEvent.data); exit(); }
            });
            report('ready', '');",
            anEnvironment: new Dictionary<string, string> { ["HOME"] = aHome, ["XDG_DATA_HOME"] = aHome }, ownData: false);
        // The pipe is connected only after the script reports ready, so the running window is
        // already listening when the second launch's path arrives; Connect gives up after 10000
        // ms.
        aRun.Read("ready");
        using (var aPipe = new NamedPipeClientStream(".", "Diveplanner-" + Environment.UserName, PipeDirection.Out))
        {
            aPipe.Connect(10000);
            var someBytes = Encoding.UTF8.GetBytes("/dives/Blue Hole ü.dpd");
            aPipe.Write(someBytes, 0, someBytes.Length);
        }
        aRun.Wait();
        // The UTF-8 bytes written to the pipe come back unchanged as the open message's argument.
        Assert.Equal("/dives/Blue Hole ü.dpd", Text(aRun.Json("open.json"), "argument"));
        Assert.True(Directory.Exists(aHome + "Diveplanner"));
    }

    [Fact]
    public void J3_EngineCallsAnswerAndNotifyThePage()
    {
        var aRun = new Run(@"
            chrome.webview.addEventListener('message', function (anEvent) {
                if (anEvent.data.type == 'notification') { report('notification.json', anEvent.data); exit(); }
            });
            dp.Subscribe('kPlanChanged');
            report('answers.json', {
                unsubscribed: dp.CallInterface('Planner', 'kPlanSaved', '{""depth"":30}'),
                library: dp.Library('kPlanChanged', '{""name"":""Šárka ü 水""}'),
                localized: JSON.parse(dp.Localize('[""Depth"",""Tiefe ü""]'))
            });");
        aRun.Wait();
        var someAnswers = aRun.Json("answers.json");
        // An interface call for a message nothing subscribed to answers with its payload as given;
        // Library answers with its payload too and, as kPlanChanged is subscribed, also posts a
        // notification whose payload arrives parsed.
        Assert.Equal("{\"depth\":30}", Text(someAnswers, "unsubscribed"));
        Assert.Equal("{\"name\":\"Šárka ü 水\"}", Text(someAnswers, "library"));
        // Localize takes a JSON array of keys; only the key Tiefe ü is checked, and it maps to
        // itself.
        Assert.Equal("Tiefe ü", Text(someAnswers.GetProperty("localized"), "Tiefe ü"));
        var aNotification = aRun.Json("notification.json");
        Assert.Equal("kPlanChanged", Text(aNotification, "message"));
        Assert.Equal("Šárka ü 水", Text(aNotification.GetProperty("payload"), "name"));
    }

    [Fact]
    public void J5_FilesInTheDataDirectoryStayInIt()
    {
        // The two paths beginning with ../ point into the run folder, one level above data, and
        // must be refused: writing gives false and reading the script gives null.
        var aRun = new Run(@"
            report('files.json', {
                first: dp.WriteText('notes/plan.txt', 'first'),
                second: dp.WriteText('notes/plan.txt', 'second ü'),
                read: dp.ReadText('notes/plan.txt'),
                missing: dp.ReadText('notes/none.txt'),
                data: dp.WriteData('notes/data.bin', 'AAEC'),
                moved: dp.MoveFile('notes/plan.txt', 'notes/moved.txt'),
                movedMissing: dp.MoveFile('notes/none.txt', 'notes/moved.txt'),
                deleted: dp.DeleteFile('notes/data.bin'),
                outside: dp.WriteText('../outside.txt', 'no'),
                readOutside: dp.ReadText('../automation.js')
            });
            exit();");
        aRun.Wait();
        var someFiles = aRun.Json("files.json");
        Assert.Equal("second ü", Text(someFiles, "read"));
        Assert.Equal(JsonValueKind.Null, someFiles.GetProperty("missing").ValueKind);
        Assert.Equal(JsonValueKind.Null, someFiles.GetProperty("readOutside").ValueKind);
        Assert.False(someFiles.GetProperty("outside").GetBoolean());
        Assert.False(someFiles.GetProperty("movedMissing").GetBoolean());
        Assert.All(new[] { "first", "second", "data", "moved", "deleted" }, aName => Assert.True(someFiles.GetProperty(aName).GetBoolean()));
        // notes ends with one file: plan.txt was moved to moved.txt, data.bin was deleted, and the
        // failed move of none.txt created nothing.
        Assert.Equal(new[] { "moved.txt" }, Directory.GetFiles(aRun.DataDirectory + "/notes").Select(Path.GetFileName));
        Assert.Equal("second ü", File.ReadAllText(aRun.DataDirectory + "/notes/moved.txt"));
        Assert.False(File.Exists(aRun.Folder + "outside.txt"));
    }

    [Fact]
    public void J6_OtherFilesAreReadCopiedAndAddressed()
    {
        // The run gets a temporary directory of its own, so the folder beside it is elsewhere.
        var aTemporary = Run.NewFolder() + "temporary/";
        // The file sits in the NewFolder itself, one level above TMPDIR, so it lies in neither the
        // data nor the temporary directory.
        var anElsewhere = Path.GetDirectoryName(aTemporary.TrimEnd('/')) + "/Elsewhere ü.txt";
        File.WriteAllText(anElsewhere, "elsewhere");
        // The ../ in the temporary file name is not followed: the asserts check that the file
        // keeps only its name and lands in a folder of its own under TMPDIR's Diveplanner folder.
        var aRun = new Run(@"
            var text = dp.WriteTemporaryFile('../Note ü.txt', 'temporary ü'), data = dp.WriteTemporaryData('dive.bin', 'AAEC');
            dp.WriteText('Logbook/dive.txt', 'dive');
            report('other.json', {
                text: text, readText: dp.ReadFileText(text), data: data, readData: dp.ReadFileData(data),
                exists: dp.FileExists(text), missing: dp.FileExists(folder + 'none'), unreadable: dp.ReadFileData(folder + 'none'),
                dataUrl: dp.FileUrl(JSON.parse(dp.Info()).dataDirectory + '/Logbook/dive.txt'),
                temporaryUrl: dp.FileUrl(text),
                elsewhereUrl: dp.FileUrl(" + JsonSerializer.Serialize(anElsewhere) + @")
            });
            exit();", anEnvironment: new Dictionary<string, string> { ["TMPDIR"] = Directory.CreateDirectory(aTemporary).FullName });
        aRun.Wait();
        var someFiles = aRun.Json("other.json");
        Assert.Equal("Note ü.txt", Path.GetFileName(Text(someFiles, "text")));
        Assert.Equal("temporary ü", Text(someFiles, "readText"));
        Assert.Equal("AAEC", Text(someFiles, "readData"));
        Assert.True(someFiles.GetProperty("exists").GetBoolean());
        Assert.False(someFiles.GetProperty("missing").GetBoolean());
        Assert.Equal(JsonValueKind.Null, someFiles.GetProperty("unreadable").ValueKind);
        Assert.Equal("https://data.diveplanner/Logbook/dive.txt", Text(someFiles, "dataUrl"));
        Assert.StartsWith(aTemporary + "Diveplanner/", Text(someFiles, "text"));
        // The temporary URL is the Diveplanner folder, the file's own folder and its name
        // percent-encoded as UTF-8: the space becomes %20 and ü its two bytes %C3%BC.
        Assert.Equal("https://tmp.diveplanner/Diveplanner/" + Path.GetFileName(Path.GetDirectoryName(Text(someFiles, "text"))) + "/Note%20%C3%BC.txt",
            Text(someFiles, "temporaryUrl"));
        // A file outside both directories is copied into the data directory's Caches/view and
        // addressed there; the next line checks the copy's content.
        Assert.Equal("https://data.diveplanner/Caches/view/Elsewhere%20%C3%BC.txt", Text(someFiles, "elsewhereUrl"));
        Assert.Equal("elsewhere", File.ReadAllText(aRun.DataDirectory + "/Caches/view/Elsewhere ü.txt"));
    }

    [Fact]
    public void J7_DialogsAnsweredOrCancelled()
    {
        // The sync host object makes each dialog call wait for its answer, so the report is
        // written only after both dialogs close.
        var aRun = new Run(@"
            var opened = dp.OpenFiles('', true);
            report('dialogs.json', { opened: opened, saved: dp.SaveTextAs('saved ü', 'notes.txt', 'Text|*.txt') });
            exit();");
        // Escape cancels the open dialog, which gives an empty JSON array; Save As gets a full
        // path typed in and then Return.
        Answer("Open", "key Escape");
        Answer("Save As", "type \"" + aRun.Folder + "saved.txt\"");
        Run.Tool("xdotool", "key Return");
        aRun.Wait();
        var someDialogs = aRun.Json("dialogs.json");
        Assert.Equal("[]", Text(someDialogs, "opened"));
        Assert.Equal(aRun.Folder + "saved.txt", Text(someDialogs, "saved"));
        Assert.Equal("saved ü", File.ReadAllText(aRun.Folder + "saved.txt"));
    }

    // A dialog takes keys only once it has settled, some time after it shows.
    static void Answer(string aDialog, string someKeys)
    {
        // --sync makes xdotool wait until a window with exactly this title exists; ^ and $ anchor
        // the name pattern.
        Run.Tool("xdotool", "search --sync --name \"^" + aDialog + "$\"");
        Thread.Sleep(1000);
        // The window is searched again and focused before the keys go, so they reach the dialog
        // rather than whatever had focus.
        Run.Tool("xdotool", "search --name \"^" + aDialog + "$\" windowfocus --sync " + someKeys);
    }

    [Fact]
    public void J8_TheDesktopGetsTitleClipboardAndLinks()
    {
        var aRun = new Run(@"
            dp.SetTitle('Blue Hole');
            dp.CopyText('copied ü');
            window.open('https://example.org/window');
            location.assign('https://example.org/link');
            report('ready', location.href);");
        // Read polls for the report file, as this script never exits the program.
        var aPage = aRun.Read("ready");
        // The page's title is shown after the program's name and an em dash; xdotool waits for the
        // window and prints its name.
        Assert.Equal("Diveplanner — Blue Hole", Run.Tool("xdotool", "search --sync --name \"Blue Hole\" getwindowname"));
        Assert.Equal("copied ü", Run.Tool("xclip", "-o -selection clipboard"));
        // The script never calls exit, so the program is killed before Wait collects what it
        // printed.
        aRun.Kill();
        var anOutput = aRun.Wait();
        // Both left for the system's browser; the page stayed where it was.
        Assert.Contains("open https://example.org/window", anOutput);
        Assert.Contains("open https://example.org/link", anOutput);
        Assert.StartsWith("https://app.diveplanner/index.html", aPage);
    }

    [Fact]
    public void J9_PageMessagesResizeCaptureAndExit()
    {
        // Resize is posted before capture, and the page ends the run when the captured message
        // comes back with the written path.
        var aRun = new Run(@"
            chrome.webview.addEventListener('message', function (anEvent) {
                if (anEvent.data.type == 'captured') { report('captured.json', anEvent.data); exit(); }
            });
            chrome.webview.postMessage({ type: 'resize', width: 900, height: 640 });
            chrome.webview.postMessage({ type: 'capture', path: folder + 'view.png' });");
        aRun.Wait();
        Assert.Equal(aRun.Folder + "view.png", Text(aRun.Json("captured.json"), "path"));
        var aPicture = File.ReadAllBytes(aRun.Folder + "view.png");
        // A PNG file starts with the byte 0x89 followed by the ASCII letters PNG, read here as
        // bytes 1 to 3.
        Assert.Equal("PNG", Encoding.ASCII.GetString(aPicture, 1, 3));
        // Width is the big-endian 32-bit value at bytes 16 to 19; the low two bytes suffice below
        // 65536, e.g. 900 = 0x0384 gives byte 18 = 3 and byte 19 = 132, and 3 << 8 | 132 = 900.
        Assert.Equal(900, aPicture[18] << 8 | aPicture[19]);
        // Height follows at bytes 20 to 23; 640 = 0x0280 gives 2 << 8 | 128.
        Assert.Equal(640, aPicture[22] << 8 | aPicture[23]);
    }

    [Fact]
    public void J10_VideosAreCorrectedFailOrAreCancelled()
    {
        // 100000 bytes counting 0 to 255 over and over, so a copy that drops or shifts any byte
        // fails the comparison below.
        var aVideo = Enumerable.Range(0, 100000).Select(anIndex => (byte)anIndex).ToArray();
        var anInput = Run.NewFolder() + "dive.mp4";
        File.WriteAllBytes(anInput, aVideo);
        // Three jobs start back to back: one real, one from a missing input and one cancelled at
        // once. Progress is kept only for the first, and the report waits until all three sent
        // videoDone, each keyed by id with its error or null.
        var aRun = new Run("var input = " + JsonSerializer.Serialize(anInput) + ";" + @"
            var progress = [], done = {};
            chrome.webview.addEventListener('message', function (anEvent) {
                var aMessage = anEvent.data;
                if (aMessage.type == 'videoProgress' && aMessage.id == ids[0]) progress.push(aMessage.fraction);
                if (aMessage.type == 'videoDone') done[aMessage.id] = aMessage.error;
                if (Object.keys(done).length == 3) { report('video.json', { ids: ids, progress: progress, done: done }); exit(); }
            });
            var ids = [dp.CorrectVideo(input, folder + 'corrected.mp4', '{}', ''),
                dp.CorrectVideo(folder + 'none.mp4', folder + 'never.mp4', '{}', ''),
                dp.CorrectVideo(input, folder + 'cancelled.mp4', '{}', '')];
            dp.CancelVideoCorrection(ids[2]);");
        aRun.Wait();
        var aReport = aRun.Json("video.json");
        var someIDs = aReport.GetProperty("ids").EnumerateArray().Select(anID => anID.GetInt32().ToString()).ToArray();
        var someFractions = aReport.GetProperty("progress").EnumerateArray().Select(aFraction => aFraction.GetDouble()).ToArray();
        var aDone = aReport.GetProperty("done");
        Assert.True(someFractions.Length > 1);
        // Progress never goes backwards and ends at exactly 1.0.
        Assert.Equal(someFractions.OrderBy(aFraction => aFraction), someFractions);
        Assert.Equal(1.0, someFractions.Last());
        Assert.Equal(JsonValueKind.Null, aDone.GetProperty(someIDs[0]).ValueKind);
        // With empty settings the corrected file is a byte-for-byte copy of the input.
        Assert.Equal(aVideo, File.ReadAllBytes(aRun.Folder + "corrected.mp4"));
        Assert.Contains("none.mp4", Text(aDone, someIDs[1]));
        Assert.Contains("cancelled", Text(aDone, someIDs[2]));
    }

    [Fact]
    public void J11_TheLicenceServerDecidesAndNothingPassesIt()
    {
        const string kScript = @"
            report('licence.json', {
                activate: JSON.parse(dp.LicenseActivate('ABCD-EFGH')), trial: JSON.parse(dp.LicenseStartTrial()),
                resend: JSON.parse(dp.LicenseResend('diver@example.org')), checkout: JSON.parse(dp.LicenseCheckout('pro')),
                prices: JSON.parse(dp.LicensePrices()), deactivate: JSON.parse(dp.LicenseDeactivate()),
                state: JSON.parse(dp.LicenseState()), level: JSON.parse(dp.Info()).licenseLevel
            });
            exit();";
        var aServer = new Uri(XDocument.Load(Run.Program + ".config").Descendants("add")
            .First(aSetting => (string)aSetting.Attribute("key") == "LicenseServer").Attribute("value").Value);
        var aStandIn = System.Diagnostics.Process.Start("python3",
            "\"" + Path.Combine(Run.Root, "stubs", "LicenseServer", "license_server.py") + "\" " + aServer.Port);
        try
        {
            // Polls up to 100 times, 100 ms apart, so about 10 s, until a TCP connection succeeds.
            for (var aTry = 0; !Listening(aServer) && aTry < 100; aTry++)
                Thread.Sleep(100);
            // Here each request reaches the server and is refused: Send returns the refusal's body
            // instead of throwing, and Keep stores nothing without a level, so state and level
            // stay free and no License.json appears.
            var aRefused = new Run(kScript);
            var anOutput = aRefused.Wait();
            var aLicence = aRefused.Json("licence.json");
            foreach (var anAnswer in new[] { "activate", "trial", "resend", "checkout", "prices", "deactivate" })
                Assert.Contains("refuses", Text(aLicence.GetProperty(anAnswer), "error"));
            Assert.DoesNotContain("Unable to open", anOutput);
            Assert.Equal("free", Text(aLicence.GetProperty("state"), "level"));
            Assert.Equal("free", Text(aLicence, "level"));
            Assert.False(File.Exists(aRefused.DataDirectory + "/License.json"));
        }
        finally
        {
            aStandIn.Kill();
            aStandIn.WaitForExit();
        }

        // With the server stopped the port is closed, so Send throws and Ask turns the exception's
        // message into an error answer.
        var anUnreachable = new Run(kScript);
        anUnreachable.Wait();
        var anAnswers = anUnreachable.Json("licence.json");
        foreach (var anAnswer in new[] { "activate", "trial", "resend", "checkout", "prices", "deactivate" })
            Assert.False(string.IsNullOrEmpty(Text(anAnswers.GetProperty(anAnswer), "error")));
        Assert.Equal("free", Text(anAnswers, "level"));
    }

    static bool Listening(Uri aServer)
    {
        try
        {
            // An accepted connection means the server is up; the using closes it at once.
            using (new TcpClient(aServer.Host, aServer.Port)) return true;
        }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void J12_DiveComputersOverBluetooth()
    {
        const string kScript = @"
            var found = [], received = null, state = dp.BluetoothState();
            function request(aName, someParameters) { dp.CallInterface('DiveComputers', aName, JSON.stringify(someParameters)); }
            chrome.webview.addEventListener('message', function (anEvent) {
                var aMessage = anEvent.data, aPayload = aMessage.payload;
                if (aMessage.type == 'bleFound' && found.push(aMessage) == 2)
                    request('kDiveComputerRequestBLEConnect', { device_id: '00A0C6123456' });
                if (aMessage.message == 'ble_did_connect')
                    request('kDiveComputerRequestBLEWrite', { device_id: aPayload.device_id, data: 'AQIDBA==' });
                if (aMessage.message == 'ble_did_receive') {
                    received = aPayload;
                    request('kDiveComputerRequestBLEDisconnect', { device_id: aPayload.device_id });
                    request('kDiveComputerRequestBLEConnect', { device_id: '0000000000FF' });
                }
                if (aMessage.message == 'ble_did_disconnect') {
                    report('ble.json', { state: state, found: found, received: received, disconnected: aPayload });
                    exit();
                }
            });
            ['ble_did_connect', 'ble_did_receive', 'ble_did_disconnect'].forEach(function (aName) { dp.Subscribe(aName); });
            if (state == 'unavailable') { report('ble.json', { state: state }); exit(); }
            dp.BluetoothPrepare();
            dp.BluetoothStartScan();";
        // Of the three devices, the Headphones one is not reported as found; each listed name
        // splits into vendor and product, e.g. Shearwater Perdix AI gives Shearwater and Perdix
        // AI.
        var aRun = new Run(kScript, anEnvironment: new Dictionary<string, string>
        {
            ["STANDIN_BLUETOOTH_DEVICES"] = "00A0C6123456=Shearwater Perdix AI;001122334455=Headphones;00A0C6ABCDEF=Suunto EON Steel"
        });
        aRun.Wait();
        var aReport = aRun.Json("ble.json");
        Assert.Equal("on", Text(aReport, "state"));
        // The order devices are found in is not asserted; sorting by deviceID makes it fixed.
        var someFound = aReport.GetProperty("found").EnumerateArray().OrderBy(aDevice => Text(aDevice, "deviceID")).ToArray();
        Assert.Equal(new[] { "00A0C6123456", "00A0C6ABCDEF" }, someFound.Select(aDevice => Text(aDevice, "deviceID")));
        Assert.Equal(new[] { "Shearwater", "Suunto" }, someFound.Select(aDevice => Text(aDevice, "vendor")));
        Assert.Equal(new[] { "Perdix AI", "EON Steel" }, someFound.Select(aDevice => Text(aDevice, "product")));
        Assert.Equal("AQIDBA==", Text(aReport.GetProperty("received"), "data"));
        Assert.Equal("0000000000FF", Text(aReport.GetProperty("disconnected"), "device_id"));
        Assert.Equal("Unknown dive computer, scan again", Text(aReport.GetProperty("disconnected"), "error"));

        var aWithout = new Run(kScript);
        aWithout.Wait();
        Assert.Equal("unavailable", Text(aWithout.Json("ble.json"), "state"));
    }

    [Fact]
    public void J13_UnattendedRunsTakeTheirArgumentsAndLogFailures()
    {
        // report itself sends write messages; this one aims at a folder that does not exist, and
        // the failure is logged beside the script while the run still reaches exit.
        var aRun = new Run(@"
            report('info.json', dp.Info());
            chrome.webview.postMessage({ type: 'write', path: folder + 'no/such/folder/file.txt', text: 'lost' });
            exit();", new[] { "-DiveplannerLanguage", "de", "-DiveplannerStartupAction", "worldMap", "-DiveplannerAppearance", "dark" });
        aRun.Wait();
        var anInfo = aRun.Json("info.json");
        // These arguments follow the automation ones that Run adds, and Info reports the language
        // and startup action taken from them.
        Assert.Equal("de", Text(anInfo, "language"));
        Assert.Equal("worldMap", Text(anInfo, "startupAction"));
        Assert.Contains("DirectoryNotFoundException", File.ReadAllText(aRun.Script + ".log"));
    }
}
