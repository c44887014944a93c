/*
 * Works out the licence state from the activated licence file and the audit dates, and activates a
 * licence from the text the seller sends. The licence file lives outside the data root, beside it
 * under the user's local application data, so a backup never carries it to another machine. A
 * licence text is plain "Name: value" lines (Product, Id, Holder, Machine, Starts, Ends, Signature)
 * signed by the seller. This project holds no seller key, so the signature check refuses every
 * text: activation ends in Invalid, and a stored licence file reads as Tampered. Without a licence
 * the trial runs 30 days from the first audit date; clock-back, the ended trial, an expired
 * licence and tampering make the program read-only.
 */
using System.Security.Cryptography;
using System.Text;
using BrinoMex.Core.Branding;
using BrinoMex.Core.Licensing;

namespace BrinoMex.Infrastructure.Licensing;

/// <summary>
/// The licence in force and the write gate it sets. Created once by the App and shared with the
/// container; <see cref="Changed"/> may be raised off the UI thread.
/// </summary>
public sealed class LicenseService : ILicenseGate
{
    public const int TrialDays = 30;
    public const int ExpiringDays = 30;
    public const int GraceDays = 7;

    private readonly string _file;
    private readonly object _lock = new();
    private DataEvidence _evidence = new(null, null);
    private LicenseState _current;

    /// <param name="licenseFile">The activated licence file; by default beside the default data
    /// root, in the user's local application data.</param>
    public LicenseService(string? licenseFile = null)
    {
        _file = licenseFile ?? new AppPaths().Root + ".license";
        _current = Evaluate();
    }

    public event EventHandler? Changed;

    public LicenseState Current
    {
        get { lock (_lock) return _current; }
    }

    public bool CanWrite => Current.CanWrite;

    /// <summary>This machine's code, short enough to read out over the phone.</summary>
    public string ThisMachine { get; } = MachineCode();

    /// <summary>
    /// Works the state out again; null evidence keeps the audit dates of the last call that gave
    /// them. Raises <see cref="Changed"/> when the state differs from the one before.
    /// </summary>
    public LicenseState Refresh(DataEvidence? evidence = null)
    {
        LicenseState state;
        bool changed;
        lock (_lock)
        {
            _evidence = evidence ?? _evidence;
            state = Evaluate();
            changed = state != _current;
            _current = state;
        }
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
        return state;
    }

    /// <summary>Checks a licence text and, when it holds, stores it as this machine's licence.</summary>
    public ActivateResult Activate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new(false, ActivateError.Empty);

        var key = LicenseKey.Parse(text);
        if (key.Product is { } product && product != ProductInfo.Name)
            return new(false, ActivateError.OtherProduct);
        if (!key.IsSigned || key.License is null)
            return new(false, ActivateError.Invalid);
        if (key.Machine != ThisMachine)
            return new(false, ActivateError.WrongMachine, key.Machine);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
            var temp = _file + ".tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, _file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, ActivateError.SaveFailed, key.Machine);
        }
        return new(true, ActivateError.None, key.Machine, Refresh());
    }

    private LicenseState Evaluate()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (_evidence.Last is { } last && today < last)
            return new(LicenseStatus.ClockBack, false, 0);

        var problem = KeyProblem.None;
        if (ReadLicenseFile() is { } text)
        {
            var key = LicenseKey.Parse(text);
            if (!key.IsSigned || key.License is null)
                return new(LicenseStatus.Tampered, false, 0, KeyProblem.Invalid);
            if (key.Machine != ThisMachine)
                problem = KeyProblem.WrongMachine;
            else if (today < key.StartsOn)
                problem = KeyProblem.NotStarted;
            else
                return ForLicense(key.License, today);
        }

        var trialLeft = (_evidence.First ?? today).DayNumber + TrialDays - today.DayNumber;
        return trialLeft > 0
            ? new(LicenseStatus.Trial, true, trialLeft, problem)
            : new(LicenseStatus.TrialEnded, false, 0, problem);
    }

    /// <summary>Days left count today; Expiring in the last 30, Grace for 7 days after the end.</summary>
    private static LicenseState ForLicense(License license, DateOnly today)
    {
        if (license.IsLifetime)
            return new(LicenseStatus.Lifetime, true, 0, License: license);
        var left = license.EndsOn.DayNumber - today.DayNumber + 1;
        if (left > ExpiringDays)
            return new(LicenseStatus.Valid, true, left, License: license);
        if (left > 0)
            return new(LicenseStatus.Expiring, true, left, License: license);
        var grace = left + GraceDays;
        return grace > 0
            ? new(LicenseStatus.Grace, true, grace, License: license)
            : new(LicenseStatus.Expired, false, 0, License: license);
    }

    /// <summary>The stored licence text, or null when there is none or it can't be read.</summary>
    private string? ReadLicenseFile()
    {
        try
        {
            return File.Exists(_file) ? File.ReadAllText(_file) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Sixteen characters from a hash of the machine name, in groups of four.</summary>
    private static string MachineCode()
    {
        const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            ProductInfo.DataFolderName + "|" + Environment.MachineName.ToUpperInvariant()));
        var code = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0)
                code.Append('-');
            code.Append(alphabet[hash[i] % alphabet.Length]);
        }
        return code.ToString();
    }

    /// <summary>The fields of a licence text; missing or malformed fields are null.</summary>
    private sealed record LicenseKey(string? Product, string? Machine, DateOnly? StartsOn,
        License? License, bool IsSigned)
    {
        public static LicenseKey Parse(string text)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in text.Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                    fields[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }

            string? Field(string name) => fields.GetValueOrDefault(name);
            DateOnly? Day(string name) =>
                string.Equals(Field(name), "lifetime", StringComparison.OrdinalIgnoreCase) ? DateOnly.MaxValue
                : DateOnly.TryParseExact(Field(name), "yyyy-MM-dd", out var d) ? d : null;

            var license = Field("Id") is { } id && Field("Holder") is { } holder && Day("Ends") is { } ends
                ? new License(id, holder, ends)
                : null;
            return new(Field("Product"), Field("Machine"), Day("Starts"), license,
                IsSellerSigned(text));
        }

        /// <summary>
        /// The seller's signature can be checked only with the seller's key, and this project
        /// holds none: no text passes.
        /// </summary>
        private static bool IsSellerSigned(string text) => false;
    }
}
