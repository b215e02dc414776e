namespace LandaLin.Core
{
    /// <summary>
    /// Result codes written into the &lt;Result&gt; of every service reply. Callers spell the same result
    /// in several ways; the spellings of one result share its value, and the first of them is the name
    /// that ToString() is meant to give.
    /// </summary>
    public enum ReturnCodes
    {
        // success
        Success = 0,
        SUCCESS = 0,
        success = 0,
        OK = 0,
        Ok = 0,
        ReturnOk = 0,
        kSuccess = 0,
        No_Error = 0,
        OPERATION_SUCCESSFUL = 0,

        // generic failure
        UNSUCCESSFUL = -1,
        Error = -1,
        Error_General = -1,
        Error_Internal = -1,
        E_GENERIC_FAILURE = -1,
        GENERIC_ERROR = -1,
        GENERAL_UNKNOWN_FAIL = -1,
        GeneralError = -1,
        GenericSystemError = -1,
        kGenericError = -1,
        OPERATION_FAILED = -1,
        ReturnErrorGeneric = -1,
        UnknownError = -1,
        Unexpected = -1,

        // bad or invalid account token
        UNAUTHORIZED = -1005,
        BadAccountToken = -1005,
        BAD_ACCOUNT_TOKEN = -1005,
        ACCOUNT_INVALID_TOKEN = -1005,
        Error_AccessTokenInvalid = -1005,
        Error_AccountInvalidToken = -1005,
        InvalidToken = -1005,
        InvalidSecurityToken = -1005,
        AccountTokenCheckFailed = -1005,
        AccountNotAuthenticated = -1005,

        // the account lacks a permission
        NOT_AVAILABLE = -1401,
        AccountLacksRequiredPermission = -1401,

        // bad request or post format
        IncorrectPostFormat = -1403,
        InvalidPostFormat = -1403,
        E_CP_BAD_POST = -1403,
        INCORRECT_REQUEST_PARAMETERS = -1403,
        Error_MissingOrInvalidParameters = -1403,
        UnspecifiedParameter = -1403,
        HandbackToCSApp = -1403,

        // bad XML
        BadXml = -1104,

        // one value each
        BadProductType = -2000,
        BadUserImageID = -2001,
        CACHE_CLEANUP_FAILED = -2002,
        CLIENT_CACHE_FILE_INVALID_HASH = -2003,
        Error_Invalid_AssetTypeNotDefined = -2004,
        Error_Invalid_BackgroundName = -2005,
        Error_Invalid_BackgroundNot_Found = -2006,
        Error_Invalid_ClientID = -2007,
        Error_Invalid_FileForamt = -2008,
        Error_Invalid_MaximumImageSize = -2009,
        Error_Invalid_MD5Hash = -2010,
        Error_InvalidImage = -2011,
        Error_MissingClientID = -2012,
        Error_MissingFileType = -2013,
        Error_MissingInstallationID = -2014,
        Error_SafetyCheck = -2015,
        Error_UploadMissingFile = -2016,
        GENERAL_INVALID_CLIENT_ID_PARAM = -2017,
        GENERAL_INVALID_INSTALLATIONID_PARAM = -2018,
        HashMismatch = -2019,
        InvalidImageURL = -2020,
        kHolidayIDsInvalidFormat = -2021,
        PaypalOrderSubmitted = -2022,
        PreviewImageNotFound = -2023,
        ProductCreationFailed = -2024,
        PROFILE_INCOMPLETE = -2025,
        PROJECT_INVALID_ID = -2026,
        ReturnErrorNoData = -2027,
        SECTION_CHECKED_OUT = -2028,
        System_CantReachDatabase_RetryLater = -2029,
        UserImageNotUploaded = -2030,
        VerisignError = -2031,
        XML_SETTINGS_DB_ERROR = -2032,
    }

    /// <summary>
    /// Codes of the stored procedures' return values.
    /// </summary>
    public enum ErrorCodes
    {
        SP_RETURNVALUE_NOT_INITIALIZED = (int)ReturnCodes.GenericSystemError,
    }
}
