using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

/// <summary>
/// ComVisible with an AutoDual interface lets script in the page call every public member here by
/// name, so each one takes and returns only strings, numbers and booleans.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class Bridge
{
    private readonly MainForm form;       // the window the bridge serves

    internal Bridge(MainForm aForm) { form = aForm; }

    // ------------------------------------------------------------------
    // The API

    public string   Library(string anAPI, string someParameters) { return Engine.Library(anAPI, someParameters); }

    public string   CallInterface(string aTarget, string anAPI, string someParameters)
    {
        return Engine.Interface(aTarget, anAPI, someParameters);
    }

    // The keys come as a JSON array; the answer maps each to its translation.
    public string Localize(string someKeys)
    {
        Dictionary<string, string> translations = new Dictionary<string, string>();
        // A key given twice yields one entry in the answer.
        foreach (string aKey in JsonSerializer.Deserialize<List<string>>(someKeys))
            translations[aKey] = Engine.L(aKey);
        return JsonSerializer.Serialize(translations);
    }

    public void Subscribe(string aMessage) { Engine.Subscribe(aMessage); }

    // ------------------------------------------------------------------
    // Bluetooth

    public string BluetoothState() { return DiveComputerBluetooth.State().GetAwaiter().GetResult(); }
    public void BluetoothStartScan()                { form.Bluetooth.StartScan(); }
    public void BluetoothStopScan()                 { form.Bluetooth.StopScan();  }

    public void BluetoothPrepare()
    {
        // The value is discarded; only the act of reading the property matters here.
        var _ = form.Bluetooth;
    }

    // ------------------------------------------------------------------
    // Correcting a video.

    public int CorrectVideo(string anInput, string anOutput, string someSettings, string aWatermark)
    {
        return Engine.CorrectVideo(anInput, anOutput, someSettings, aWatermark);
    }

    public void CancelVideoCorrection(int anID) { Engine.CancelVideoCorrection(anID); }

    // ------------------------------------------------------------------
    // Licensing

    public string LicenseState()                    { return Licensing.Describe(); }
    public string LicensePrices()                   { return Licensing.Prices(); }

    // The answer may carry the address to go to, which must start https://.
    public string LicenseCheckout(string aProduct)
    {
        string anAnswer = Licensing.Checkout(aProduct, Engine.Language);
        try
        {
            // A non-JSON answer is still handed back unchanged; only an https address is opened.
            using (JsonDocument document = JsonDocument.Parse(anAnswer))
                if (document.RootElement.TryGetProperty("url", out JsonElement address)
                    && address.GetString().StartsWith("https://"))
                    OpenExternal(address.GetString());
        }
        catch (JsonException) { }
        return anAnswer;
    }

    public string LicenseActivate(string aKey)      { return Licensing.Activate(aKey); }
    public string LicenseDeactivate()               { return Licensing.Deactivate(); }
    public string LicenseStartTrial()               { return Licensing.StartTrial(); }
    public string LicenseResend(string anEmail)     { return Licensing.Resend(anEmail); }

    public string Info()
    {
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["language"]          = Engine.Language,
            ["dataDirectory"]     = Engine.ShortPath(Engine.DataDirectory),
            ["privateDocuments"]  = Path.Combine(Engine.ShortPath(Engine.DataDirectory), "Private Documents"),
            ["resourcesDirectory"] = MainForm.ResourcesDirectory,
            ["debug"]             = false,
            ["licenseLevel"]      = Program.LicenseLevel,
            ["startupFile"]       = Program.StartupFile,
            ["startupURL"]        = Program.StartupURL,
            ["startupAction"]     = Program.StartupAction,
            ["version"]           = AppVersion
        });
    }

    // The version in Resources.
    private static string AppVersion
    {
        get
        {
            // Trimmed so a trailing newline in the file does not reach the page. A missing or
            // unreadable file falls back to the assembly's version.
            try     { return File.ReadAllText(Path.Combine(MainForm.ResourcesDirectory, "Version.txt")).Trim(); }
            catch (Exception) { return Application.ProductVersion; }
        }
    }

    // ------------------------------------------------------------------
    // Files inside the app's own area. A path that would leave the area is refused.

    private static string DataPath(string aRelativePath)
    {
        // GetFullPath resolves ".." before the check, so "a/../../x" is compared by where it
        // really lands. A rooted argument replaces the folder in Path.Combine and is then refused.
        string aFolder = Engine.DataDirectory, aPath = Path.GetFullPath(Path.Combine(aFolder, aRelativePath));
        // The trailing separator keeps a sibling such as "Data2" from passing as inside "Data".
        // "Data\" works as well as "Data", since any separators are trimmed first.
        string aRoot = aFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!aPath.StartsWith(aRoot, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Outside the app's data: " + aRelativePath);
        return aPath;
    }

    // Empty (null) when the file is not there.
    public string ReadText(string aRelativePath)
    {
        try
        {
            string aPath = DataPath(aRelativePath);
            // Null both when the file is missing and when the path is refused or unreadable.
            return File.Exists(aPath) ? File.ReadAllText(aPath, Encoding.UTF8) : null;
        }
        catch (Exception anError)
        {
            Console.WriteLine("Unable to read " + aRelativePath + ": " + anError.Message);
            return null;
        }
    }

    // Written to a file of their own first, then moved over it — a crash while saving then
    // leaves the file that was there until the moment it is replaced.
    public bool WriteText(string aRelativePath, string aText)
    {
        try
        {
            // The temporary file sits beside the target, on the same volume, so the replace or
            // move can swap it in.
            string aPath = DataPath(aRelativePath), aTempPath = aPath + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(aPath));
            File.WriteAllText(aTempPath, aText, new UTF8Encoding(false));   // no byte-order mark
            // File.Replace needs the target to exist already, so a first save moves instead. A
            // null backup name means no backup copy is kept.
            if (File.Exists(aPath)) File.Replace(aTempPath, aPath, null);
            else File.Move(aTempPath, aPath);
            return true;
        }
        catch (Exception anError)
        {
            Console.WriteLine("Unable to save " + aRelativePath + ": " + anError.Message);
            return false;
        }
    }

    // A binary file in the app's own area, as Base64.
    public bool WriteData(string aRelativePath, string someData)
    {
        try
        {
            string aPath = DataPath(aRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(aPath));
            // Base64 is decoded before the file is opened, so bad input returns false and leaves
            // any existing file untouched. Unlike WriteText, the bytes go straight into the
            // target.
            File.WriteAllBytes(aPath, Convert.FromBase64String(someData));
            return true;
        }
        catch (Exception anError)
        {
            Console.WriteLine("Unable to save " + aRelativePath + ": " + anError.Message);
            return false;
        }
    }

    // A file anywhere on disk, as Base64 — null when it cannot be read.
    public string ReadFileData(string anAbsolutePath)
    {
        // Any path on disk, not limited by DataPath; null on any failure.
        try     { return Convert.ToBase64String(File.ReadAllBytes(anAbsolutePath)); }
        catch (Exception)    { return null; }
    }

    public bool MoveFile(string aRelativePath, string anOtherRelativePath)
    {
        try
        {
            string aDestination = DataPath(anOtherRelativePath);
            // As in WriteText, Replace only when the destination exists. Both paths go through
            // DataPath.
            if (File.Exists(aDestination)) File.Replace(DataPath(aRelativePath), aDestination, null);
            else File.Move(DataPath(aRelativePath), aDestination);
            return true;
        }
        catch (Exception) { return false; }
    }

    public bool DeleteFile(string aRelativePath)
    {
        try     { File.Delete(DataPath(aRelativePath)); return true; }
        catch (Exception)    { return false; }
    }

    // ------------------------------------------------------------------
    // Choosing files

    // A filter the dialog accepts — all files when none is given.
    private static string DialogFilter(string aFilter)
    {
        return string.IsNullOrEmpty(aFilter) ? "*.*|*.*" : aFilter;
    }

    // Null when cancelled; otherwise where the copy went.
    public string   SaveFileAs(string anAbsolutePath, string aSuggestedName, string aFilter)
    {
        using (SaveFileDialog aDialog = new SaveFileDialog { FileName = aSuggestedName,
                                                             Filter = DialogFilter(aFilter), OverwritePrompt = true })
        {
            if (aDialog.ShowDialog(form) != DialogResult.OK) return null;
            try
            {
                // Overwriting is allowed because the dialog has already asked.
                File.Copy(anAbsolutePath, aDialog.FileName, true);
                return aDialog.FileName;
            }
            catch (Exception anError)
            {
                MessageBox.Show(form, anError.Message, "Diveplanner", MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
                return null;
            }
        }
    }

    // Text made by the page, saved where the person says.
    public string   SaveTextAs(string aText, string aSuggestedName, string aFilter)
    {
        using (SaveFileDialog aDialog = new SaveFileDialog { FileName = aSuggestedName,
                                                             Filter = DialogFilter(aFilter), OverwritePrompt = true })
        {
            if (aDialog.ShowDialog(form) != DialogResult.OK) return null;
            File.WriteAllText(aDialog.FileName, aText, new UTF8Encoding(false));
            return aDialog.FileName;
        }
    }

    // A JSON array of paths — empty when cancelled.
    public string   OpenFiles(string aFilter, bool allowsMany)
    {
        // Cancelling yields "[]", never null.
        using (OpenFileDialog aDialog = new OpenFileDialog { Filter = DialogFilter(aFilter), Multiselect = allowsMany })
            return JsonSerializer.Serialize(aDialog.ShowDialog(form) == DialogResult.OK
                                                ? aDialog.FileNames : new string[0]);
    }

    public string ReadFileText(string anAbsolutePath)
    {
        try     { return File.ReadAllText(anAbsolutePath, Encoding.UTF8); }
        catch (Exception)    { return null; }
    }

    // A copy of the text in a folder of its own under the system's temporary directory.
    public string WriteTemporaryFile(string aName, string aText)
    {
        // A fresh folder per call, named by 32 hex digits, so two files with the same name never
        // collide.
        string aFolder = Path.Combine(Path.GetTempPath(), "Diveplanner", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(aFolder);
        // GetFileName drops any folders in the name, so the file stays inside the new folder.
        string aPath = Path.Combine(aFolder, Path.GetFileName(aName));
        File.WriteAllText(aPath, aText, new UTF8Encoding(false));
        return aPath;
    }

    // As WriteTemporaryFile, for data given as Base64.
    public string WriteTemporaryData(string aName, string someData)
    {
        string aFolder = Path.Combine(Path.GetTempPath(), "Diveplanner", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(aFolder);
        string aPath = Path.Combine(aFolder, Path.GetFileName(aName));
        File.WriteAllBytes(aPath, Convert.FromBase64String(someData));
        return aPath;
    }

    public bool FileExists(string anAbsolutePath)   { return File.Exists(anAbsolutePath); }

    // An address the page can load for a file on the drive — the form makes it.
    public string FileUrl(string anAbsolutePath)    { return form.FileUrl(anAbsolutePath); }

    // A file, a folder or an address — into its application.
    public void OpenExternal(string aTarget)
    {
        try
        {
            // Only an existing file is made absolute; folders and addresses pass through as given.
            if (File.Exists(aTarget)) aTarget = Path.GetFullPath(aTarget);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(aTarget) { UseShellExecute = true });
        }
        catch (Exception anError)
        {
            Console.WriteLine("Unable to open " + aTarget + ": " + anError.Message);
        }
    }

    // A document — the registered application's print verb, or opened when that fails.
    public void PrintFile(string anAbsolutePath)
    {
        try
        {
            // Fails when no print verb is registered for the type; the document is then opened
            // instead.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetFullPath(anAbsolutePath)) { UseShellExecute = true, Verb = "print" });
        }
        catch (Exception)
        {
            OpenExternal(anAbsolutePath);
        }
    }

    public void CopyText(string aText)  { Clipboard.SetText(aText ?? ""); }

    public void SetTitle(string aTitle)
    {
        // Null or empty shows the name alone; "Plan" gives "Diveplanner — Plan".
        form.Text = string.IsNullOrEmpty(aTitle) ? "Diveplanner" : "Diveplanner — " + aTitle;
    }

    public void Restart()
    {
        // The program starts again in a process of its own, and this one ends.
        Application.Restart();
        // Application.Restart closes the windows, which a form can refuse; Exit ends this process
        // regardless.
        Environment.Exit(0);
    }
}
