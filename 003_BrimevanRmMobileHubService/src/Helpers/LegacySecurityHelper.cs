using System.Security.Cryptography;
using System.Text;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Helper class for decrypting and checking permissions from legacy staff/group files.
/// Based on VB6 encryption using XOR ^ 170 operation.
/// </summary>
public static class LegacySecurityHelper
{
    // Constant byte used for XOR encryption/decryption
    private const byte XorKey = 170;
    /// <summary>
    /// Single-byte encoding: character i of a string is byte i of the data, which is what the
    /// permission byte indexes rely on.
    /// </summary>
    private static readonly Encoding VB6Encoding;

    /// <summary>
    /// The provider must be registered before GetEncoding(1252). Without it, code page 1252 is
    /// unavailable on .NET and GetEncoding throws.
    /// </summary>
    static LegacySecurityHelper()
    {
        // Native Windows 1252 mapping to emulate VB6's single-byte AStr handling
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        VB6Encoding = Encoding.GetEncoding(1252);
    }

    // Permission bit index constants (byte indices in GroupStruct)
    private const int MiscStart = 0;
    /// <summary>
    /// Each group starts at a multiple of 10 and uses at most its Start byte and Start + 1.
    /// </summary>
    private const int FileStart = 10;
    private const int TransStart = 20;
    private const int InfoStart = 30;
    private const int ReconcileStart = 40;
    private const int AdminStart = 50;
    private const int ToolsStart = 60;
    private const int SetupStart = 70;
    private const int StockManagementStart = 80;
    private const int ContactManagementStart = 90;

    /// <summary>
    /// Decrypt a single string that was encrypted with EncryptString.
    /// Applies XOR ^ 170 to each byte.
    /// </summary>
    public static string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText))
            return string.Empty;

        // Characters that Windows-1252 cannot represent are replaced during encoding, so such
        // input does not come back unchanged.
        byte[] bytes = VB6Encoding.GetBytes(encryptedText);
        byte[] decrypted = new byte[bytes.Length];

        for (int i = 0; i < bytes.Length; i++)
        {
            // XOR with 170 (0xAA) is its own inverse: 'A' (0x41) becomes 0xEB, and 0xEB becomes
            // 0x41 again.
            decrypted[i] = (byte)(bytes[i] ^ XorKey);
        }

        return VB6Encoding.GetString(decrypted);
    }

    /// <summary>
    /// Encrypt a string using EncryptString (XOR ^ 170).
    /// </summary>
    public static string Encrypt(string plainText)
    {
        // Encryption is just XOR ^ 170, so decryption works for both
        return Decrypt(plainText);
    }

    /// <summary>
    /// Verify a staff member's password against stored encrypted password.
    /// </summary>
    public static bool VerifyPassword(string inputPassword, string encryptedStoredPassword)
    {
        // Empty input or an empty stored value never matches, even when both are empty.
        if (string.IsNullOrEmpty(inputPassword) || string.IsNullOrEmpty(encryptedStoredPassword))
            return false;

        string decryptedStored = Decrypt(encryptedStoredPassword);
        // Case is ignored, so "Secret" and "SECRET" both match a stored "secret".
        return string.Equals(inputPassword, decryptedStored, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Securely verify a staff member's password using constant-time byte-by-byte comparison.
    /// Converts both strings to lowercase and compares byte arrays to prevent timing attacks.
    /// </summary>
    public static bool VerifyPasswordSecure(string inputPassword, string encryptedStoredPassword)
    {
        if (string.IsNullOrEmpty(inputPassword) || string.IsNullOrEmpty(encryptedStoredPassword))
            return false;

        string decryptedStored = Decrypt(encryptedStoredPassword);

        // Both sides are lower-cased before encoding, so case does not affect the result here
        // either.
        byte[] inputBytes = VB6Encoding.GetBytes(inputPassword.ToLowerInvariant());
        byte[] storedBytes = VB6Encoding.GetBytes(decryptedStored.ToLowerInvariant());

        return CryptographicOperations.FixedTimeEquals(inputBytes, storedBytes);
    }

    /// <summary>
    /// Check if a staff member has permission for a specific permission.
    /// Returns true if staff has permission, false if restricted.
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <param name="permission">The specific permission to check</param>
    /// <returns>True if staff has this permission</returns>
    public static bool HasPermission(string encryptedPermissions, LegacyPermission permission)
    {
        // None is always granted, whatever the permission string holds.
        if (permission == LegacyPermission.None)
        {
            return true;
        }
        return !IsRestricted(encryptedPermissions, permission);
    }

    /// <summary>
    /// Check if a staff member has a specific permission restricted.
    /// Returns true if permission is restricted (not allowed), false if allowed.
    /// In the VB6 system, bits set to 1 mean restricted; 0 means allowed.
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <param name="permission">The specific permission to check</param>
    /// <returns>True if the permission is restricted</returns>
    public static bool IsRestricted(string encryptedPermissions, LegacyPermission permission)
    {
        // With no permission data nothing is restricted, so HasPermission grants everything.
        if (string.IsNullOrEmpty(encryptedPermissions))
            return false;

        // LegacyPermission.None is an explicit pass, not an unmapped value.
        if (permission == LegacyPermission.None)
            return false;

        // Fully decrypts the string on every call. GetGrantedPermissions and
        // GetRestrictedPermissions repeat this once per enum value.
        byte[] permissions = DecryptPermissionsToBytes(encryptedPermissions);

        var mask = GetPermissionBitMask(permission);
        int byteIndex = mask.ByteIndex;
        byte bitMask = mask.BitMask;

        // A permission string too short for the byte, or an unmapped value (index -1), counts as
        // not restricted.
        if (byteIndex < 0 || byteIndex >= permissions.Length)
            return false;

        // Group entries use a multi-bit mask and are restricted when any covered bit is set. A
        // Transaction byte of 0b00000100 restricts Transaction and Transaction_CostPriceAdjustment
        // but not Transaction_Sales.
        return (permissions[byteIndex] & bitMask) != 0;
    }

    /// <summary>
    /// Looks up the byte:bit mapping for a LegacyPermission. Unmapped values return
    /// byte index -1 with an empty mask.
    /// </summary>
    private static (int ByteIndex, byte BitMask) GetPermissionBitMask(LegacyPermission permission)
    {
        // Bit masks apply to decrypted bytes, bit 0 lowest. A group mask covers only its Start
        // byte, so Start + 1 bits such as Transaction_QuoteEdit never affect the group entry.
        // Tools_Reporting shares Tools' mask exactly. Enum values added without a case here fall
        // to (-1, 0) and are never restricted.
        return permission switch
        {
            LegacyPermission.Miscellaneous => (MiscStart, 0b00111111),
            LegacyPermission.Miscellaneous_HideCostPriceAndProfit => (MiscStart, 0b00000001),
            LegacyPermission.Miscellaneous_LockDiscount => (MiscStart, 0b00000010),
            LegacyPermission.Miscellaneous_LockTaxCode => (MiscStart, 0b00000100),
            LegacyPermission.Miscellaneous_LockSellPrice => (MiscStart, 0b00001000),
            LegacyPermission.Miscellaneous_AccountSecurity => (MiscStart, 0b00010000),
            LegacyPermission.Miscellaneous_Refund => (MiscStart, 0b00100000),

            LegacyPermission.File => (FileStart, 0b00001111),
            LegacyPermission.File_AccountExport => (FileStart, 0b00000001),
            LegacyPermission.File_ChangeExportStatus => (FileStart, 0b00000010),
            LegacyPermission.File_ImportExport => (FileStart, 0b00000100),
            LegacyPermission.File_RetailBasicsImport => (FileStart, 0b00001000),

            LegacyPermission.Transaction => (TransStart, 0b11111111),
            LegacyPermission.Transaction_Sales => (TransStart, 0b00000001),
            LegacyPermission.Transaction_GoodsReceived => (TransStart, 0b00000010),
            LegacyPermission.Transaction_CostPriceAdjustment => (TransStart, 0b00000100),
            LegacyPermission.Transaction_ReturnedGoods => (TransStart, 0b00001000),
            LegacyPermission.Transaction_PurchaseOrders => (TransStart, 0b00010000),
            LegacyPermission.Transaction_DebtorPayments => (TransStart, 0b00100000),
            LegacyPermission.Transaction_LaybyPayments => (TransStart, 0b01000000),
            LegacyPermission.Transaction_LaybyEdit => (TransStart, 0b10000000),
            LegacyPermission.Transaction_SalesOrderPayments => (TransStart + 1, 0b00000001),
            LegacyPermission.Transaction_SalesOrderEdit => (TransStart + 1, 0b00000010),
            LegacyPermission.Transaction_QuoteConverter => (TransStart + 1, 0b00000100),
            LegacyPermission.Transaction_QuoteEdit => (TransStart + 1, 0b00001000),

            LegacyPermission.Information => (InfoStart, 0b00001111),
            LegacyPermission.Information_Stock => (InfoStart, 0b00000001),
            LegacyPermission.Information_Supplier => (InfoStart, 0b00000010),
            LegacyPermission.Information_Customer => (InfoStart, 0b00000100),
            LegacyPermission.Information_Staff => (InfoStart, 0b00001000),

            LegacyPermission.Reconciliation => (ReconcileStart, 0b00111111),
            LegacyPermission.Reconciliation_SalesSummary => (ReconcileStart, 0b00000001),
            LegacyPermission.Reconciliation_PrintTillBalance => (ReconcileStart, 0b00000010),
            LegacyPermission.Reconciliation_PrintCashupReports => (ReconcileStart, 0b00000100),
            LegacyPermission.Reconciliation_SetActiveCashDrawer => (ReconcileStart, 0b00001000),
            LegacyPermission.Reconciliation_FloatInOut => (ReconcileStart, 0b00010000),
            LegacyPermission.Reconciliation_CashupEndOfDay => (ReconcileStart, 0b00100000),

            LegacyPermission.Admin => (AdminStart, 0b11111111),
            LegacyPermission.Admin_AllocateCSO => (AdminStart, 0b00000001),
            LegacyPermission.Admin_CancelOrders => (AdminStart, 0b00000010),
            LegacyPermission.Admin_MergeDelete => (AdminStart, 0b00000100),
            LegacyPermission.Admin_ReallocateNumbers => (AdminStart, 0b00001000),
            LegacyPermission.Admin_SetTaxCodes => (AdminStart, 0b01000000),
            LegacyPermission.Admin_ReverseDebtorPayments => (AdminStart, 0b10000000),
            LegacyPermission.Admin_LookupSerialNumbers => (AdminStart + 1, 0b00000010),

            LegacyPermission.Tools => (ToolsStart, 0b11111111),
            LegacyPermission.Tools_Reporting => (ToolsStart, 0b11111111),
            LegacyPermission.Tools_ReportSales => (ToolsStart, 0b00000001),
            LegacyPermission.Tools_ReportProfit => (ToolsStart, 0b00000010),
            LegacyPermission.Tools_ReportStock => (ToolsStart, 0b00000100),
            LegacyPermission.Tools_ReportSupplier => (ToolsStart, 0b00001000),
            LegacyPermission.Tools_ReportStaff => (ToolsStart, 0b00010000),
            LegacyPermission.Tools_ReportCustomer => (ToolsStart, 0b00100000),
            LegacyPermission.Tools_ReportPayments => (ToolsStart, 0b01000000),
            LegacyPermission.Tools_ReportSecurity => (ToolsStart, 0b10000000),
            LegacyPermission.Tools_ReportMisc => (ToolsStart + 1, 0b00000001),
            LegacyPermission.Tools_Lookup => (ToolsStart + 1, 0b00000010),
            LegacyPermission.Tools_Graphing => (ToolsStart + 1, 0b00000100),
            LegacyPermission.Tools_CustomBarCodes => (ToolsStart + 1, 0b00001000),
            LegacyPermission.Tools_OpenTill => (ToolsStart + 1, 0b00010000),

            LegacyPermission.Setup => (SetupStart, 0b00001111),
            LegacyPermission.Setup_Options => (SetupStart, 0b00000001),
            LegacyPermission.Setup_Hardware => (SetupStart, 0b00000010),
            LegacyPermission.Setup_PadTill => (SetupStart, 0b00000100),
            LegacyPermission.Setup_Security => (SetupStart, 0b00001000),

            LegacyPermission.StockManagement => (StockManagementStart, 0b11111111),
            LegacyPermission.StockManagement_DeptsCatsWizard => (StockManagementStart, 0b00000001),
            LegacyPermission.StockManagement_ReassignStockItems => (StockManagementStart, 0b00000010),
            LegacyPermission.StockManagement_Stocktake => (StockManagementStart, 0b00000100),
            LegacyPermission.StockManagement_PricingGrades => (StockManagementStart, 0b00001000),
            LegacyPermission.StockManagement_PromotionalPricing => (StockManagementStart, 0b00010000),
            LegacyPermission.StockManagement_BulkPriceUpdates => (StockManagementStart, 0b00100000),
            LegacyPermission.StockManagement_CentralisedUpdates => (StockManagementStart, 0b01000000),
            LegacyPermission.StockManagement_StockAtOtherStores => (StockManagementStart, 0b10000000),
            LegacyPermission.StockManagement_BulkDelete => (StockManagementStart + 1, 0b00000001),

            LegacyPermission.ContactManagement => (ContactManagementStart, 0b11111111),
            LegacyPermission.ContactManagement_EmailContacts => (ContactManagementStart, 0b00000001),
            LegacyPermission.ContactManagement_ContactGroups => (ContactManagementStart, 0b00000010),
            LegacyPermission.ContactManagement_PrintStatements => (ContactManagementStart, 0b00000100),
            LegacyPermission.ContactManagement_PrintContactBarcodes => (ContactManagementStart, 0b00001000),
            LegacyPermission.ContactManagement_PrintMailingLabels => (ContactManagementStart, 0b00010000),
            LegacyPermission.ContactManagement_EmailAudit => (ContactManagementStart, 0b00100000),

            _ => (-1, 0)
        };
    }

    /// <summary>
    /// Get all permissions that a staff member has (where bits are not set / not restricted).
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <returns>List of permission enums that are allowed</returns>
    public static List<LegacyPermission> GetGrantedPermissions(string encryptedPermissions)
    {
        var permissions = new List<LegacyPermission>();

        // Values without a mapping are never restricted, so they always appear in this list.
        foreach (LegacyPermission permission in Enum.GetValues<LegacyPermission>())
        {
            // None is skipped even though HasPermission would grant it.
            if (permission == LegacyPermission.None)
                continue;

            if (HasPermission(encryptedPermissions, permission))
            {
                permissions.Add(permission);
            }
        }

        return permissions;
    }

    /// <summary>
    /// Get all restricted permissions for a staff member (bits set to 1).
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <returns>List of permission enums that are restricted</returns>
    public static List<LegacyPermission> GetRestrictedPermissions(string encryptedPermissions)
    {
        var restricted = new List<LegacyPermission>();

        foreach (LegacyPermission permission in Enum.GetValues<LegacyPermission>())
        {
            if (permission == LegacyPermission.None)
                continue;

            // With an empty permission string this list is always empty.
            if (IsRestricted(encryptedPermissions, permission))
            {
                restricted.Add(permission);
            }
        }

        return restricted;
    }

    /// <summary>
    /// Decrypt a permission string and return the permission bytes as a dictionary of byte values.
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <returns>Dictionary mapping byte indices to permission byte values</returns>
    public static Dictionary<int, byte> DecryptPermissions(string encryptedPermissions)
    {
        var result = new Dictionary<int, byte>();

        if (string.IsNullOrEmpty(encryptedPermissions))
        {
            return result;
        }

        // Holds the same bytes as DecryptPermissionsToBytes, keyed by position 0 to n-1.
        byte[] bytes = VB6Encoding.GetBytes(encryptedPermissions);

        for (int i = 0; i < bytes.Length; i++)
        {
            byte decrypted = (byte)(bytes[i] ^ XorKey);
            result[i] = decrypted;
        }

        return result;
    }

    /// <summary>
    /// Decrypt permission string and convert to byte array for bit-level checking.
    /// The VB6 struct p(255) array contains all permission bytes in order.
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <returns>Byte array of decrypted permissions</returns>
    public static byte[] DecryptPermissionsToBytes(string encryptedPermissions)
    {
        if (string.IsNullOrEmpty(encryptedPermissions))
        {
            return Array.Empty<byte>();
        }

        // Index i of the result is character i of the string, the position GetPermissionBitMask's
        // byte indices refer to.
        byte[] bytes = VB6Encoding.GetBytes(encryptedPermissions);
        byte[] decrypted = new byte[bytes.Length];

        for (int i = 0; i < bytes.Length; i++)
        {
            decrypted[i] = (byte)(bytes[i] ^ XorKey);
        }

        return decrypted;
    }

    /// <summary>
    /// Check if a specific permission bit is set (restricted) by byte index and bit position.
    /// This is useful for direct byte-level access when enum mapping is unknown.
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <param name="permissionIndex">The byte index in the p(255) array (0-based)</param>
    /// <param name="bitPosition">The bit position within the byte (0-7)</param>
    /// <returns>True if permission is allowed (bit is not set)</returns>
    public static bool HasPermission(string encryptedPermissions, int permissionIndex, int bitPosition)
    {
        // Empty data grants, and so do an out-of-range index and a bit outside 0 to 7.
        if (string.IsNullOrEmpty(encryptedPermissions))
        {
            return true; // No restrictions if no permissions defined
        }

        // Still encrypted at this point. Only the selected byte is XORed below.
        byte[] perms = VB6Encoding.GetBytes(encryptedPermissions);

        if (permissionIndex < 0 || permissionIndex >= perms.Length)
        {
            return true;
        }

        if (bitPosition < 0 || bitPosition > 7)
        {
            return true;
        }

        // bitPosition 3 tests 0b00001000, the same bit as Miscellaneous_LockSellPrice at byte 0.
        byte decryptedPermission = (byte)(perms[permissionIndex] ^ XorKey);

        // Bit is SET when restricted. Return true if NOT set (permission allowed).
        return (decryptedPermission & (1 << bitPosition)) == 0;
    }

    /// <summary>
    /// Helper to get all permission flags (restricted bits) as a list for debugging/display.
    /// Returns true for allowed permissions, false for restricted.
    /// </summary>
    /// <param name="encryptedPermissions">XOR-encrypted permissions from GroupRecord.Permissions</param>
    /// <param name="totalPermissions">Total number of permissions to check (default 256)</param>
    /// <returns>List of boolean values indicating permission status</returns>
    public static List<bool> GetAllPermissionFlags(string encryptedPermissions, int totalPermissions = 256)
    {
        var flags = new List<bool>();
        byte[] perms = DecryptPermissionsToBytes(encryptedPermissions);

        // Flag i is bit i % 8 of byte i / 8, lowest bit first. The loop stops at the end of the
        // data, so 5 bytes give at most 40 flags whatever totalPermissions is.
        for (int i = 0; i < totalPermissions && (i / 8) < perms.Length; i++)
        {
            int byteIndex = i / 8;
            int bitPosition = i % 8;
            bool isAllowed = (perms[byteIndex] & (1 << bitPosition)) == 0;
            flags.Add(isAllowed);
        }

        return flags;
    }

    /// <summary>
    /// Parse a tab-delimited staff record line and extract encrypted fields.
    /// Format: Staff#\tEncryptedName\tEncryptedPassword\tgroup_id\t...
    /// </summary>
    public static StaffRecord? ParseStaffRecord(string? tabDelimitedLine)
    {
        // Null or blank lines yield null rather than a record.
        if (string.IsNullOrWhiteSpace(tabDelimitedLine))
            return null;

        string[] parts = tabDelimitedLine.Split('\t');

        // Lines without a password column are rejected. After this check, only the group id can be
        // missing.
        if (parts.Length < 3)
            return null;

        // A missing or non-numeric group id becomes 0. The name is decrypted as the record is
        // built.
        return new StaffRecord
        {
            StaffId = parts.Length > 0 ? parts[0] : "",
            EncryptedName = parts.Length > 1 ? parts[1] : "",
            EncryptedPassword = parts.Length > 2 ? parts[2] : "",
            GroupId = parts.Length > 3 && int.TryParse(parts[3], out int gid) ? gid : 0,
            DecryptedName = parts.Length > 1 ? Decrypt(parts[1]) : ""
        };
    }

    /// <summary>
    /// Parse a tab-delimited group record line and extract fields.
    /// Format: Group_id\tEncryptedName\tAbbreviation\tEncryptedDescription\tEncryptedPermissions\tDateModified
    /// </summary>
    public static GroupRecord? ParseGroupRecord(string? tabDelimitedLine)
    {
        if (string.IsNullOrWhiteSpace(tabDelimitedLine))
            return null;

        string[] parts = tabDelimitedLine.Split('\t');

        // The permissions column (index 4) is required. DateModified is optional and defaults to
        // empty.
        if (parts.Length < 5)
            return null;

        // Only the group id is trimmed. The other fields keep any surrounding whitespace from the
        // line.
        return new GroupRecord
        {
            GroupId = int.TryParse(parts[0].Trim(), out int gid) ? gid : 0,
            EncryptedName = parts[1],
            Abbreviation = parts[2],
            EncryptedDescription = parts[3],
            EncryptedPermissions = parts[4],
            DateModified = parts.Length > 5 ? parts[5] : "",
            DecryptedName = Decrypt(parts[1]),
            DecryptedDescription = Decrypt(parts[3])
        };
    }
}

/// <summary>
/// Represents a staff member record with encrypted fields.
/// </summary>
public class StaffRecord
{
    public string StaffId { get; set; } = "";
    public string EncryptedName { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public int GroupId { get; set; }
    public string DecryptedName { get; set; } = "";

    public bool VerifyPassword(string inputPassword)
    {
        // Goes through VerifyPassword, so matching uses OrdinalIgnoreCase rather than
        // VerifyPasswordSecure.
        return LegacySecurityHelper.VerifyPassword(inputPassword, EncryptedPassword);
    }
}

/// <summary>
/// Represents a group record with decrypted permissions.
/// </summary>
public class GroupRecord
{
    public int GroupId { get; set; }
    public string DecryptedName { get; set; } = "";
    public string Abbreviation { get; set; } = "";
    public string DecryptedDescription { get; set; } = "";
    public string EncryptedName { get; set; } = "";
    public string EncryptedDescription { get; set; } = "";
    public string EncryptedPermissions { get; set; } = "";
    public string DateModified { get; set; } = "";

    /// <summary>
    /// An empty EncryptedPermissions grants every permission through this method.
    /// </summary>
    public bool HasPermission(LegacyPermission permission)
    {
        return LegacySecurityHelper.HasPermission(EncryptedPermissions, permission);
    }

    public bool IsRestricted(LegacyPermission permission)
    {
        return LegacySecurityHelper.IsRestricted(EncryptedPermissions, permission);
    }

    /// <summary>
    /// Tests a raw byte and bit without the LegacyPermission mapping, and grants when the index or
    /// bit is out of range.
    /// </summary>
    public bool HasPermission(int permissionIndex, int bitPosition)
    {
        return LegacySecurityHelper.HasPermission(EncryptedPermissions, permissionIndex, bitPosition);
    }

    /// <summary>
    /// Each call decrypts into a new array, so changing it leaves EncryptedPermissions untouched.
    /// </summary>
    public byte[] GetPermissionBytes()
    {
        return LegacySecurityHelper.DecryptPermissionsToBytes(EncryptedPermissions);
    }

    public List<LegacyPermission> GetGrantedPermissions()
    {
        return LegacySecurityHelper.GetGrantedPermissions(EncryptedPermissions);
    }

    public List<LegacyPermission> GetRestrictedPermissions()
    {
        return LegacySecurityHelper.GetRestrictedPermissions(EncryptedPermissions);
    }
}
