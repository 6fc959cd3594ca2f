// A stand-in for the Steamworks.NET handle types, call-result structs and enums the game uses.
namespace Steamworks {
    /// <summary>
    /// Unlike Steamworks.NET, these handle structs have no Invalid field and no == or != operators,
    /// so comparing them needs their m_ fields. Only AppId_t and PublishedFileId_t convert to and
    /// from their numbers.
    /// </summary>
    public struct AppId_t {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public static explicit operator AppId_t(uint value) => new AppId_t(value);
        public static explicit operator uint(AppId_t that) => that.m_AppId;
    }

    public struct PublishedFileId_t {
        public ulong m_PublishedFileId;
        public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }
        public static explicit operator PublishedFileId_t(ulong value) => new PublishedFileId_t(value);
        public static explicit operator ulong(PublishedFileId_t that) => that.m_PublishedFileId;
    }

    public struct UGCUpdateHandle_t {
        public ulong m_UGCUpdateHandle;
        public UGCUpdateHandle_t(ulong value) { m_UGCUpdateHandle = value; }
    }

    public struct SteamAPICall_t {
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public struct CSteamID {
        public ulong m_SteamID;
        public CSteamID(ulong value) { m_SteamID = value; }
    }

    public struct GameOverlayActivated_t {
        public byte m_bActive;
    }

    public struct CreateItemResult_t {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
        public PublishedFileId_t m_nPublishedFileId;
    }

    // Values as the Steam API numbers them.
    public enum EResult {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultInvalidParam = 8,
        k_EResultFileNotFound = 9,
        k_EResultDuplicateName = 14,
        k_EResultAccessDenied = 15,
        k_EResultTimeout = 16,
        k_EResultBanned = 17,
        k_EResultServiceUnavailable = 20,
        k_EResultNotLoggedOn = 21,
        k_EResultInsufficientPrivilege = 24,
        k_EResultDuplicateRequest = 29,
        k_EResultServiceReadOnly = 44,
        k_EResultAccountActivityLimitExceeded = 96,
    }

    [Flags]
    public enum EItemState {
        k_EItemStateNone = 0,
        k_EItemStateSubscribed = 1,
        k_EItemStateLegacyItem = 2,
        k_EItemStateInstalled = 4,
        k_EItemStateNeedsUpdate = 8,
        k_EItemStateDownloading = 16,
        k_EItemStateDownloadPending = 32,
    }

    /// <summary>
    /// Only the community type is defined here; Steamworks.NET names many more.
    /// </summary>
    public enum EWorkshopFileType {
        k_EWorkshopFileTypeCommunity = 0,
    }

    public enum EFloatingGamepadTextInputMode {
        k_EFloatingGamepadTextInputModeModeSingleLine = 0,
        k_EFloatingGamepadTextInputModeModeMultipleLines = 1,
        k_EFloatingGamepadTextInputModeModeEmail = 2,
        k_EFloatingGamepadTextInputModeModeNumeric = 3,
    }
}
