/*
 * Holds the player's economy, inventory, faction, dispatcher and gadget state as static fields and
 * persists it to an AES-encrypted binary file. The static constructor calls Load, so the first use
 * of any member reads the file, or creates it with defaults if it is absent. Save writes every
 * field in a fixed order, and Load reads them back in that same order. Later groups of fields sit
 * behind end-of-stream checks, so shorter files still load and leave the remaining fields at their
 * defaults. The Add methods, Save and Load all keep cash, bank balance and dirty loot within their
 * caps.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public static class ViceData
{
    private static readonly string SAVE_PATH = @"scripts\ViceProgress.bin";
    /// <summary>
    /// Encrypt and Decrypt share the same fixed key and IV fields, so a file only decrypts with the
    /// pair it was written with.
    /// </summary>
    private static readonly byte[] KEY = Encoding.UTF8.GetBytes("PLACEHOLDER_AES_KEY_32_BYTES_XXX"); // 32 bytes for AES-256
    private static readonly byte[] IV = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16"); // 16 bytes for IV

    /// <summary>
    /// These are upper bounds for the three capped balances. The Add methods clamp to zero and
    /// these caps, Save clamps only to the caps, and Load clamps to both ends.
    /// </summary>
    public const int MAX_CLEAN_CASH = 50000;
    public const int MAX_DIRTY_LOOT = 125000;
    public const int MAX_BANK_BALANCE = 2500000;

    /// <summary>
    /// These initializers are the values for a fresh file. They also stand for trailing fields that
    /// an older, shorter file does not contain.
    /// </summary>
    public static int VicePoints = 0;
    public static int CleanCash = 500;
    public static int BankBalance = 2500;
    public static int DirtyLoot = 0;
    public static int StashedLoot = 0;

    // Medical Supplies
    public static int Bandages = 2;
    public static int Tourniquets = 1;

    // Operational Utility Pouch Supplies
    public static int SignalJammers = 0;
    public static int CarjackingKits = 1;
    public static int BurnerPhones = 0;

    // Faction Leverage Status
    public static int FamiliesStatus = 0;
    public static int BallasStatus = 0;
    public static int VagosStatus = 0;

    // Async Dirty Money Pickup Delay Status
    public static int FamiliesPendingCash = 0;
    public static int BallasPendingCash = 0;
    public static int VagosPendingCash = 0;

    public static int NextFamiliesPickupTime = 0;
    public static int NextBallasPickupTime = 0;
    public static int NextVagosPickupTime = 0;

    public static string FamiliesPendingSender = "";
    public static string BallasPendingSender = "";
    public static string VagosPendingSender = "";

    // Corrupt LS Dispatcher State Machine
    public static DispatcherState DispatcherContactState = DispatcherState.NoCorruptDispatcher;
    public static float DispatcherRiskLevel = 0.0f; // 0 (calm) to 100 (max heat)

    /// <summary>
    /// Ten fixed names; they are not part of what Save writes.
    /// </summary>
    public static readonly string[] FictionalSenders = new string[] {
        "ViceHash Holdings LLC",
        "Aegis Meridian Logistics",
        "Valence Crest Partners",
        "Solaria Global Syndicate",
        "Cinnabar Offshore Ventures",
        "Kestrel Ridge Management",
        "Cobalt Horizon Enterprises",
        "Praetor Strategic Equity",
        "Zephyr Trust Holdings",
        "Elysian Matrix Corp"
    };

    // Player Loyalty, Progression, and Heat System
    public static int FamiliesRespect = 0;
    public static int BallasRespect = 0;
    public static int VagosRespect = 0;

    public static int TotalStoresRobbed = 0;
    public static int TotalCashLaundered = 0;
    public static int TotalBribesAttempted = 0;

    // Tactical Modifier Gadget Batteries
    public static float SignalJammerBattery = 100.0f;
    public static float ScannerBattery = 100.0f;
    public static float GpsSpooferBattery = 100.0f;
    public static float PlateScramblerBattery = 100.0f;
    public static float GhostMaskBattery = 100.0f;

    static ViceData()
    {
        // Runs once, before any other member of the class is first used. A missing or unreadable
        // file makes Load call Save.
        Load();
    }

    public static void AddCleanCash(int amount)
    {
        // Clamping happens after adding, so a negative amount spends. For example, 49,000 + 5,000
        // gives 50,000, and 300 - 500 gives 0.
        CleanCash = Math.Max(0, Math.Min(MAX_CLEAN_CASH, CleanCash + amount));
    }

    public static void AddDirtyLoot(int amount)
    {
        DirtyLoot = Math.Max(0, Math.Min(MAX_DIRTY_LOOT, DirtyLoot + amount));
    }

    public static void AddBankBalance(int amount)
    {
        BankBalance = Math.Max(0, Math.Min(MAX_BANK_BALANCE, BankBalance + amount));
    }

    public static void Save()
    {
        try
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the writer is disposed at the end of this block.
                // That disposal flushes the writer's bytes before ms.ToArray reads them below.
                using (BinaryWriter writer = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    // The field order here is the file format. Load must read in exactly this
                    // order, and new fields belong at the end, inside a new guarded block in Load.
                    writer.Write(VicePoints);
                    // Only the upper cap is applied here. Negatives are written as they are and
                    // are raised to zero when loaded.
                    writer.Write(Math.Min(MAX_CLEAN_CASH, CleanCash));
                    writer.Write(Math.Min(MAX_BANK_BALANCE, BankBalance));
                    writer.Write(Math.Min(MAX_DIRTY_LOOT, DirtyLoot));
                    writer.Write(StashedLoot);

                    writer.Write(Bandages);
                    writer.Write(Tourniquets);

                    writer.Write(SignalJammers);
                    writer.Write(CarjackingKits);
                    writer.Write(BurnerPhones);

                    writer.Write(FamiliesStatus);
                    writer.Write(BallasStatus);
                    writer.Write(VagosStatus);

                    writer.Write(FamiliesPendingCash);
                    writer.Write(BallasPendingCash);
                    writer.Write(VagosPendingCash);

                    writer.Write(NextFamiliesPickupTime);
                    writer.Write(NextBallasPickupTime);
                    writer.Write(NextVagosPickupTime);

                    writer.Write(FamiliesRespect);
                    writer.Write(BallasRespect);
                    writer.Write(VagosRespect);

                    writer.Write(TotalStoresRobbed);
                    writer.Write(TotalCashLaundered);
                    writer.Write(TotalBribesAttempted);

                    // BinaryWriter writes strings length-prefixed in UTF-8 and rejects null, hence
                    // the empty-string substitution.
                    writer.Write(FamiliesPendingSender ?? "");
                    writer.Write(BallasPendingSender ?? "");
                    writer.Write(VagosPendingSender ?? "");

                    writer.Write(SignalJammerBattery);
                    writer.Write(ScannerBattery);
                    writer.Write(GpsSpooferBattery);
                    writer.Write(PlateScramblerBattery);
                    writer.Write(GhostMaskBattery);

                    // BurnerPhones goes into the file a second time here. Load reads this trailing
                    // copy into the same field after the earlier one.
                    writer.Write(BurnerPhones);
                    writer.Write((int)DispatcherContactState);
                    writer.Write(DispatcherRiskLevel);
                }

                byte[] encrypted = Encrypt(ms.ToArray());
                // Any failure while serializing, encrypting or writing is swallowed, and the
                // in-memory values stay as they are.
                File.WriteAllBytes(SAVE_PATH, encrypted);
            }
        }
        catch { }
    }

    public static void Load()
    {
        // On first run this writes the defaults, so later loads find a file.
        if (!File.Exists(SAVE_PATH))
        {
            Save();
            return;
        }

        try
        {
            byte[] encrypted = File.ReadAllBytes(SAVE_PATH);
            // A wrong key or a corrupted file makes decryption throw. The catch below then calls
            // Save with the current in-memory values.
            byte[] decrypted = Decrypt(encrypted);

            using (MemoryStream ms = new MemoryStream(decrypted))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    VicePoints = reader.ReadInt32();
                    // Balances are clamped into the range from zero to their cap on the way in;
                    // for example, a stored 60,000 in clean cash loads as 50,000.
                    CleanCash = Math.Min(MAX_CLEAN_CASH, Math.Max(0, reader.ReadInt32()));
                    BankBalance = Math.Min(MAX_BANK_BALANCE, Math.Max(0, reader.ReadInt32()));
                    DirtyLoot = Math.Min(MAX_DIRTY_LOOT, Math.Max(0, reader.ReadInt32()));
                    StashedLoot = reader.ReadInt32();

                    Bandages = reader.ReadInt32();
                    Tourniquets = reader.ReadInt32();

                    SignalJammers = reader.ReadInt32();
                    CarjackingKits = reader.ReadInt32();
                    BurnerPhones = reader.ReadInt32();

                    FamiliesStatus = reader.ReadInt32();
                    BallasStatus = reader.ReadInt32();
                    VagosStatus = reader.ReadInt32();

                    FamiliesPendingCash = reader.ReadInt32();
                    BallasPendingCash = reader.ReadInt32();
                    VagosPendingCash = reader.ReadInt32();

                    NextFamiliesPickupTime = reader.ReadInt32();
                    NextBallasPickupTime = reader.ReadInt32();
                    NextVagosPickupTime = reader.ReadInt32();

                    // Each guarded block reads its fields only while bytes remain. A file that
                    // ends after the pickup times therefore leaves respect, totals, senders,
                    // batteries and dispatcher state at their defaults. A block that starts but
                    // runs out of bytes throws instead.
                    if (ms.Position < ms.Length)
                    {
                        FamiliesRespect = reader.ReadInt32();
                        BallasRespect = reader.ReadInt32();
                        VagosRespect = reader.ReadInt32();
                        TotalStoresRobbed = reader.ReadInt32();
                        TotalCashLaundered = reader.ReadInt32();
                        TotalBribesAttempted = reader.ReadInt32();
                    }

                    if (ms.Position < ms.Length)
                    {
                        FamiliesPendingSender = reader.ReadString();
                        BallasPendingSender = reader.ReadString();
                        VagosPendingSender = reader.ReadString();
                    }

                    if (ms.Position < ms.Length)
                    {
                        SignalJammerBattery = reader.ReadSingle();
                        ScannerBattery = reader.ReadSingle();
                        GpsSpooferBattery = reader.ReadSingle();
                        PlateScramblerBattery = reader.ReadSingle();
                        GhostMaskBattery = reader.ReadSingle();
                    }

                    if (ms.Position < ms.Length)
                    {
                        BurnerPhones = reader.ReadInt32();
                        DispatcherContactState = (DispatcherState)reader.ReadInt32();
                        DispatcherRiskLevel = reader.ReadSingle();
                    }
                }
            }
        }
        catch
        {
            // Fields read before the failure keep their new values and the rest keep their old
            // ones. Save then overwrites the file with that mix.
            Save();
        }
    }

    /// <summary>
    /// Wear & tear mechanic: If player is busted or killed, confiscate dirty loot.
    /// </summary>
    public static void HandleWastedOrBusted()
    {
        // Only non-zero dirty loot triggers the notice and the save; stashed loot and clean cash
        // are left alone. The N0 format shows 12345 as "12,345" under a culture that groups digits
        // with commas.
        if (DirtyLoot > 0)
        {
            Notification.Show($"~r~Confiscated:~s~ ${DirtyLoot:N0} in illicit cash was seized.", false);
            DirtyLoot = 0;
            Save();
        }
    }

    private static byte[] Encrypt(byte[] data)
    {
        // Aes.Create defaults to CBC with PKCS7 padding, so output length is the input rounded up
        // to the next multiple of 16. For example, 150 bytes of fields encrypt to 160.
        using (Aes aes = Aes.Create())
        {
            aes.Key = KEY;
            aes.IV = IV;
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block; without it ms would lack the
                    // final bytes when ToArray runs.
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }
    }

    private static byte[] Decrypt(byte[] data)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = KEY;
            aes.IV = IV;
            using (MemoryStream ms = new MemoryStream())
            {
                // Decryption also runs in write mode: ciphertext is fed in and the plaintext
                // collects in ms.
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    // Here FlushFinalBlock checks and removes the padding. Bad padding throws, and
                    // Load catches it.
                    cs.FlushFinalBlock();
                    return ms.ToArray();
                }
            }
        }
    }
}
