-- The LandaLin database: tables and stored procedures, one procedure per data operation.
-- Loaded by scripts/start.sh into a new MariaDB data directory.
CREATE DATABASE IF NOT EXISTS LandaLin CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
USE LandaLin;

-- Holidays -------------------------------------------------------------------------------------------

CREATE TABLE HolidayGroups (
    holidayGroupPK VARCHAR(4) NOT NULL PRIMARY KEY,
    description VARCHAR(100) NOT NULL
);

-- A holiday on a fixed date has its month, day and duration (days); a calculated one (Easter,
-- Thanksgiving, ...) has none, and the client works its date out.
CREATE TABLE Holidays (
    holidayPK INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    holidayGroupPK VARCHAR(4) NOT NULL,
    resourceKey VARCHAR(50) NOT NULL,
    isCalculated BOOL NOT NULL DEFAULT 0,
    month TINYINT NULL,
    day TINYINT NULL,
    duration TINYINT NULL,
    FOREIGN KEY (holidayGroupPK) REFERENCES HolidayGroups (holidayGroupPK)
);

-- Localized text: one row a key and language; 'en' is the base language.
CREATE TABLE Resources (
    resourceKey VARCHAR(50) NOT NULL,
    language VARCHAR(10) NOT NULL,
    resourceValue VARCHAR(200) NOT NULL,
    PRIMARY KEY (resourceKey, language)
);

-- Accounts -------------------------------------------------------------------------------------------

-- An account is "N" GUID. An unverified (anonymous) account has its installation's id ("N") as its e-mail
-- and no password until it is registered.
CREATE TABLE Accounts (
    id CHAR(32) NOT NULL PRIMARY KEY,
    email VARCHAR(255) NOT NULL UNIQUE,
    passwordHash VARCHAR(100) NULL,
    isVerified BOOL NOT NULL DEFAULT 0,
    isTest BOOL NOT NULL DEFAULT 0,
    installationID CHAR(32) NOT NULL,
    siteID VARCHAR(50) NULL,
    brandID INT NULL,
    roleID INT NULL,
    createSource VARCHAR(50) NULL,
    initialProductID TINYINT UNSIGNED NOT NULL DEFAULT 0,
    firstName VARCHAR(100) NULL,
    lastName VARCHAR(100) NULL,
    zipCode VARCHAR(20) NULL,
    genderID INT NULL,
    birthday DATE NULL,
    doesLikeBook BOOL NOT NULL DEFAULT 0,
    doesLikeCard BOOL NOT NULL DEFAULT 0,
    doesLikeCalendar BOOL NOT NULL DEFAULT 0,
    doesLikePoster BOOL NOT NULL DEFAULT 0,
    doesLikePrint BOOL NOT NULL DEFAULT 0,
    doesLikeCanvas BOOL NOT NULL DEFAULT 0,
    doesLikePanel BOOL NOT NULL DEFAULT 0,
    specialOps INT NOT NULL DEFAULT 0,
    picabucks DECIMAL(10, 2) NOT NULL DEFAULT 0,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- The mailing list.
CREATE TABLE EmailSignups (
    email VARCHAR(255) NOT NULL PRIMARY KEY,
    accountID CHAR(32) NULL,
    installationID CHAR(32) NOT NULL,
    ipAddress VARCHAR(45) NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Per-account settings documents (CalendarDays, VellevanPreferences).
CREATE TABLE AccountXmlSettings (
    accountID CHAR(32) NOT NULL,
    settingsName VARCHAR(50) NOT NULL,
    xml MEDIUMTEXT NOT NULL,
    PRIMARY KEY (accountID, settingsName)
);

-- User projects ---------------------------------------------------------------------------------------

-- A project is its owner's: one row per owner and client id ("N" GUID), holding the latest committed document.
-- An ad names the project it is made for (parentProjectID).
CREATE TABLE UserProjects (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    clientID CHAR(32) NOT NULL,
    accountID CHAR(32) NOT NULL,
    installationID CHAR(32) NOT NULL,
    parentProjectID BIGINT NULL,
    name VARCHAR(255) NULL,
    productTypeID INT NOT NULL DEFAULT 0,
    productSubTypeID INT NOT NULL DEFAULT 0,
    projectXMLVersion INT NOT NULL DEFAULT 3,
    pageCount INT NOT NULL DEFAULT 0,
    accessAnywhere BOOL NOT NULL DEFAULT 0,
    advisorRole BOOL NOT NULL DEFAULT 0,
    finalized DATETIME NULL,
    thumbnailURL VARCHAR(500) NULL,
    scThumbnailURL VARCHAR(500) NULL,
    xml MEDIUMTEXT NOT NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE (accountID, clientID),
    FOREIGN KEY (accountID) REFERENCES Accounts (id)
);

-- The published versions of a project: a copy of its document as it was when the version was published.
CREATE TABLE PublishedUserProjects (
    projectID BIGINT NOT NULL,
    versionID CHAR(32) NOT NULL,
    installationID CHAR(32) NOT NULL,
    xml MEDIUMTEXT NOT NULL,
    published DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
    PRIMARY KEY (projectID, versionID),
    FOREIGN KEY (projectID) REFERENCES UserProjects (id)
);

-- The images an account has uploaded, by their client id ("N" GUID).
CREATE TABLE UserImages (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NOT NULL,
    clientID CHAR(32) NOT NULL,
    installationID CHAR(32) NULL,
    quality INT NOT NULL DEFAULT 0,
    thirdPartyUploadEmail VARCHAR(255) NULL,
    thirdPartyUploadProjectID BIGINT NULL,
    exif TEXT NULL,
    modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE (accountID, clientID)
);

-- The object store's buckets; imageTypes lists the image renditions (UserImage.UserImageTypes) kept in a bucket.
-- flags: 1 = project page thumbnails (Core.Helpers.VellevanS3BucketFlags).
CREATE TABLE S3Buckets (
    id TINYINT UNSIGNED NOT NULL PRIMARY KEY,
    name VARCHAR(63) NOT NULL,
    prefix VARCHAR(100) NOT NULL DEFAULT '',
    organization VARCHAR(10) NOT NULL,
    flags INT NOT NULL DEFAULT 0,
    imageTypes VARCHAR(50) NOT NULL DEFAULT '',
    accessKeyID VARCHAR(100) NOT NULL,
    accessSecretKey VARCHAR(100) NOT NULL
);

-- The stored files of an image, one a rendition (0 the original, then download, thumbnail, large, print, ...).
CREATE TABLE UserImageFiles (
    userImageID BIGINT NOT NULL,
    imageType INT NOT NULL,
    filePath VARCHAR(500) NOT NULL,
    bucketID TINYINT UNSIGNED NOT NULL,
    fileHash CHAR(32) NOT NULL,
    fileSize INT NOT NULL,
    PRIMARY KEY (userImageID, imageType),
    FOREIGN KEY (userImageID) REFERENCES UserImages (id)
);

-- Other accounts that use an image (an upload of an image someone has already uploaded).
CREATE TABLE AccountImages (
    accountID CHAR(32) NOT NULL,
    imagePK BIGINT NOT NULL,
    PRIMARY KEY (accountID, imagePK),
    FOREIGN KEY (imagePK) REFERENCES UserImages (id)
);

-- Files uploaded for processing elsewhere (raw PDFs), with their progress.
CREATE TABLE UserUploads (
    pk INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NOT NULL,
    url VARCHAR(500) NOT NULL,
    filename VARCHAR(255) NULL,
    extension VARCHAR(10) NOT NULL,
    status VARCHAR(20) NOT NULL,
    progress INT NOT NULL DEFAULT 0,
    message VARCHAR(255) NULL,
    projectID BIGINT NOT NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Sharing, proofs and collaboration -----------------------------------------------------------------

-- A shared copy of a project (the document as it was shared); its id is the share's version. ratio is the
-- pages' aspect ratio when the document gives it.
CREATE TABLE UserProjectShared (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NOT NULL,
    clientID CHAR(32) NOT NULL,
    projectID BIGINT NOT NULL,
    ratio DOUBLE NULL,
    xml MEDIUMTEXT NOT NULL,
    shared DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (projectID) REFERENCES UserProjects (id)
);

-- Proofs asked for, for the renderer.
CREATE TABLE ProofRequests (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    projectID BIGINT NOT NULL,
    accountID CHAR(32) NOT NULL,
    clientID CHAR(32) NOT NULL,
    proofType INT NOT NULL,
    pagesToRender VARCHAR(1000) NOT NULL,
    xml MEDIUMTEXT NOT NULL,
    requested DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- An invitation to work on a project, sent to an e-mail address; its id is the invitation's.
CREATE TABLE CollaborationRequests (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    projectID BIGINT NOT NULL,
    fromAccountID CHAR(32) NOT NULL,
    email VARCHAR(255) NOT NULL,
    role VARCHAR(50) NULL,
    xml MEDIUMTEXT NOT NULL,
    acceptedBy CHAR(32) NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    FOREIGN KEY (projectID) REFERENCES UserProjects (id)
);

-- The accounts that work on a project beside its owner.
CREATE TABLE ProjectTeam (
    projectID BIGINT NOT NULL,
    accountID CHAR(32) NOT NULL,
    role VARCHAR(50) NULL,
    joined DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (projectID, accountID),
    FOREIGN KEY (projectID) REFERENCES UserProjects (id)
);

-- The sections of a project checked out (locked) by an account.
CREATE TABLE SectionCheckouts (
    projectID BIGINT NOT NULL,
    sectionID CHAR(32) NOT NULL,
    accountID CHAR(32) NOT NULL,
    installationID CHAR(32) NOT NULL,
    since DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (projectID, sectionID)
);

-- Layouts, sections, backgrounds and MDS resources ------------------------------------------------

-- The products (client types: 101 books, 102 cards, ...), named by a resource key.
CREATE TABLE Products (
    productTypePK INT NOT NULL PRIMARY KEY,
    resourceKey VARCHAR(50) NOT NULL,
    sortOrder INT NOT NULL DEFAULT 0
);

-- The products' sub types (styles) of a client type, with their pages' aspect ratio, SKU and price: the base price
-- covers includedPages pages, each further one (up to maxPages) costs pricePerExtraPage.
CREATE TABLE ProductSubTypes (
    productTypePK INT NOT NULL,
    clientTypeID INT NOT NULL,
    name VARCHAR(100) NOT NULL,
    ratio DECIMAL(8, 4) NOT NULL,
    sku VARCHAR(20) NULL,
    basePrice DECIMAL(10, 2) NULL,
    includedPages INT NOT NULL DEFAULT 0,
    maxPages INT NOT NULL DEFAULT 0,
    pricePerExtraPage DECIMAL(10, 2) NOT NULL DEFAULT 0,
    layflatPrice DECIMAL(10, 2) NULL,
    PRIMARY KEY (productTypePK, clientTypeID)
);

-- Shipping methods of a product (any with null) to a country and state ('*' for any): a base price and a price an item.
CREATE TABLE ShippingMethods (
    id INT NOT NULL PRIMARY KEY,
    resourceKey VARCHAR(50) NOT NULL,
    productTypePK INT NULL,
    country CHAR(2) NOT NULL DEFAULT '*',
    state VARCHAR(10) NOT NULL DEFAULT '*',
    basePrice DECIMAL(10, 2) NOT NULL,
    pricePerItem DECIMAL(10, 2) NOT NULL,
    minDays INT NOT NULL,
    maxDays INT NOT NULL
);

-- Countries and their states; a country whose states are not validated takes any state text. Orders shipped to a
-- country pay its surcharge (a fraction of the items' price) and its state's tax rate.
CREATE TABLE Countries (
    iso CHAR(2) NOT NULL PRIMARY KEY,
    name VARCHAR(100) NOT NULL,
    validatesStates BOOL NOT NULL DEFAULT 0,
    surchargeRate DECIMAL(6, 4) NOT NULL DEFAULT 0
);

CREATE TABLE States (
    countryISO CHAR(2) NOT NULL,
    code VARCHAR(10) NOT NULL,
    name VARCHAR(100) NOT NULL,
    taxRate DECIMAL(6, 4) NOT NULL DEFAULT 0,
    PRIMARY KEY (countryISO, code)
);

-- An account's addresses, each a shipping and/or billing address.
CREATE TABLE AccountAddresses (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NOT NULL,
    title VARCHAR(20) NULL,
    firstName VARCHAR(100) NULL,
    lastName VARCHAR(100) NULL,
    address VARCHAR(255) NULL,
    address2 VARCHAR(255) NULL,
    city VARCHAR(100) NULL,
    state VARCHAR(50) NULL,
    zipCode VARCHAR(20) NULL,
    countryISOCode CHAR(2) NULL,
    phone VARCHAR(30) NULL,
    billing BOOL NOT NULL DEFAULT 0,
    shipping BOOL NOT NULL DEFAULT 0,
    isDefaultShipping BOOL NOT NULL DEFAULT 0,
    isDefaultBilling BOOL NOT NULL DEFAULT 0,
    isPOBox BOOL NOT NULL DEFAULT 0
);

-- An account's stored cards: the number encrypted (LandaLin.Payment_CreditCard), the label masked.
CREATE TABLE AccountPayments (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NOT NULL,
    creditCardNumber VARCHAR(255) NOT NULL,
    creditCardLabel VARCHAR(30) NOT NULL,
    expiresMonth SMALLINT NOT NULL,
    expiresYear SMALLINT NOT NULL,
    isDefault BOOL NOT NULL DEFAULT 0
);

CREATE TABLE GiftCards (
    code VARCHAR(30) NOT NULL PRIMARY KEY,
    balance DECIMAL(10, 2) NOT NULL
);

-- A coupon takes a percentage or an amount off, for a product and style (any with null), until it expires.
CREATE TABLE Coupons (
    code VARCHAR(30) NOT NULL PRIMARY KEY,
    discountPercent DECIMAL(5, 2) NOT NULL DEFAULT 0,
    discountAmount DECIMAL(10, 2) NOT NULL DEFAULT 0,
    productTypePK INT NULL,
    productSubTypePK INT NULL,
    expires DATE NULL
);

-- The projects an account has put into its shopping cart (by type of cart).
CREATE TABLE ShoppingCartItems (
    pk BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NOT NULL,
    userProjectClientID CHAR(32) NOT NULL,
    quantity INT NOT NULL DEFAULT 1,
    shoppingCartTypeID TINYINT UNSIGNED NOT NULL DEFAULT 0,
    added DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Layout categories, named by a resource key (Resources); a sub category names its parent.
CREATE TABLE LayoutCategories (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    parentID INT NULL,
    clientTypeID INT NOT NULL,
    resourceKey VARCHAR(50) NULL,
    name VARCHAR(100) NULL
);

-- Page layouts: where a page's image wells and captions go (SubmitLayout).
CREATE TABLE Layouts (
    id CHAR(32) NOT NULL PRIMARY KEY,
    clientTypeID INT NOT NULL,
    applyTo VARCHAR(20) NOT NULL,
    author CHAR(32) NOT NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE LayoutWells (
    layoutPK CHAR(32) NOT NULL,
    pageIndex INT NOT NULL,
    shadow TINYINT NOT NULL,
    whiteBorder TINYINT NOT NULL,
    layoutX FLOAT NOT NULL,
    layoutY FLOAT NOT NULL,
    layoutRotation FLOAT NOT NULL,
    layoutWidth FLOAT NOT NULL,
    layoutHeight FLOAT NOT NULL,
    maskShape VARCHAR(100) NULL,
    PRIMARY KEY (layoutPK, pageIndex),
    FOREIGN KEY (layoutPK) REFERENCES Layouts (id)
);

CREATE TABLE LayoutCaptions (
    layoutPK CHAR(32) NOT NULL,
    captionIndex INT NOT NULL,
    captionLocationX FLOAT NOT NULL,
    captionLocationY FLOAT NOT NULL,
    captionWidth FLOAT NOT NULL,
    captionHeight FLOAT NOT NULL,
    captionJustification VARCHAR(10) NOT NULL,
    fontPK VARCHAR(100) NOT NULL,
    fontSize FLOAT NOT NULL,
    fontStyle VARCHAR(10) NOT NULL,
    fontColor VARCHAR(20) NOT NULL,
    PRIMARY KEY (layoutPK, captionIndex),
    FOREIGN KEY (layoutPK) REFERENCES Layouts (id)
);

CREATE TABLE LayoutCategoryLayouts (
    layoutCategoryPK INT NOT NULL,
    layoutPK CHAR(32) NOT NULL,
    PRIMARY KEY (layoutCategoryPK, layoutPK),
    FOREIGN KEY (layoutCategoryPK) REFERENCES LayoutCategories (id),
    FOREIGN KEY (layoutPK) REFERENCES Layouts (id)
);

-- The design system's (MDS) layouts of a product sub type, as the designers' XML, with their status:
-- W work in progress, R ready for review, P published.
CREATE TABLE MDSLayouts (
    id CHAR(32) NOT NULL PRIMARY KEY,
    type INT NOT NULL,
    clientTypeId INT NOT NULL,
    status CHAR(1) NOT NULL DEFAULT 'W',
    layoutXml MEDIUMTEXT NOT NULL,
    authorId VARCHAR(100) NULL,
    category INT NULL,
    subcategory INT NULL,
    name VARCHAR(255) NULL,
    isCategoryDefault BOOL NOT NULL DEFAULT 0,
    modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Themes (designs) of a client type (product type) and sub type, with their status as for MDS layouts: the theme
-- XML of the design tools (AddTheme, kept at path in the MDS bucket), or the design made from a project (SubmitDesign).
CREATE TABLE Themes (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    clientTypeID INT NOT NULL,
    productSubTypeID INT NOT NULL DEFAULT -1,
    status CHAR(1) NOT NULL DEFAULT 'W',
    authorID VARCHAR(100) NULL,
    xml MEDIUMTEXT NULL,
    path VARCHAR(255) NULL,
    designerName VARCHAR(100) NULL,
    editorName VARCHAR(100) NULL,
    tags VARCHAR(500) NULL,
    lowresThumbnail VARCHAR(500) NULL,
    highresThumbnail VARCHAR(500) NULL,
    userProjectClientID CHAR(32) NULL,
    clientThumbnail VARCHAR(500) NULL,
    clientImage VARCHAR(500) NULL,
    themeCategory VARCHAR(50) NULL,
    fontPK VARCHAR(100) NULL,
    fontSize FLOAT NULL,
    fontStyle VARCHAR(20) NULL,
    fontColor INT NULL,
    layoutCategoryPK INT NULL,
    bookGenieEnabled BOOL NOT NULL DEFAULT 0,
    isBacker BOOL NOT NULL DEFAULT 0
);

-- The theme categories of the design system, a tree (parentCategory null at the roots), named by a resource key.
CREATE TABLE MDSThemeCategories (
    pk BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    parentCategory BIGINT NULL,
    resourceKey VARCHAR(50) NULL,
    name VARCHAR(100) NULL
);

CREATE TABLE ThemeThemeCategories (
    themeId INT NOT NULL,
    categoryId BIGINT NOT NULL,
    sortOrder SMALLINT NOT NULL DEFAULT 0,
    PRIMARY KEY (themeId, categoryId),
    FOREIGN KEY (themeId) REFERENCES Themes (id),
    FOREIGN KEY (categoryId) REFERENCES MDSThemeCategories (pk)
);

-- A design's pages (P pages, C custom cover pages, B backer), their wells and captions.
CREATE TABLE ThemePages (
    themeID INT NOT NULL,
    pageType CHAR(1) NOT NULL,
    pageIndex SMALLINT NOT NULL,
    layoutPK VARCHAR(32) NOT NULL,
    isRepeatable BOOL NOT NULL,
    backgroundPK CHAR(32) NULL,
    PRIMARY KEY (themeID, pageType, pageIndex),
    FOREIGN KEY (themeID) REFERENCES Themes (id)
);

CREATE TABLE ThemeWells (
    themeID INT NOT NULL,
    pageType CHAR(1) NOT NULL,
    pageIndex SMALLINT NOT NULL,
    wellIndex TINYINT UNSIGNED NOT NULL,
    embellishmentGuid CHAR(32) NULL,
    borderColor INT NULL,
    borderThickness INT NULL,
    PRIMARY KEY (themeID, pageType, pageIndex, wellIndex),
    FOREIGN KEY (themeID) REFERENCES Themes (id)
);

CREATE TABLE ThemeCaptions (
    themeID INT NOT NULL,
    pageType CHAR(1) NOT NULL,
    pageIndex SMALLINT NOT NULL,
    captionIndex TINYINT UNSIGNED NOT NULL,
    positionX FLOAT NOT NULL,
    positionY FLOAT NOT NULL,
    width FLOAT NOT NULL,
    height FLOAT NOT NULL,
    fontFamily VARCHAR(100) NULL,
    fontSize FLOAT NULL,
    fontColor VARCHAR(20) NULL,
    fontAlignment VARCHAR(10) NULL,
    isBold BOOL NOT NULL DEFAULT 0,
    PRIMARY KEY (themeID, pageType, pageIndex, captionIndex),
    FOREIGN KEY (themeID) REFERENCES Themes (id)
);

-- Server images made from user images (design previews, backgrounds), by their kind (VellevanImageType).
CREATE TABLE VellevanImages (
    id CHAR(32) NOT NULL PRIMARY KEY,
    imageType INT NOT NULL,
    name VARCHAR(255) NOT NULL,
    thumbnail VARCHAR(500) NOT NULL,
    lowres VARCHAR(500) NOT NULL,
    highres VARCHAR(500) NOT NULL
);

-- The book sections, named by a resource key.
CREATE TABLE Sections (
    id INT NOT NULL PRIMARY KEY,
    resourceKey VARCHAR(50) NOT NULL,
    sortOrder INT NOT NULL DEFAULT 0
);

-- Decorative page corners.
CREATE TABLE Corners (
    id INT NOT NULL PRIMARY KEY,
    name VARCHAR(100) NOT NULL,
    image VARCHAR(500) NOT NULL
);

-- The design system's resources in the MDS bucket (backgrounds, thumbnails, stickers), one row a product type
-- (-1 for any), with the URLs of their renditions.
CREATE TABLE MDSResources (
    id CHAR(32) NOT NULL,
    productType INT NOT NULL,
    assetType INT NOT NULL,
    ownerID CHAR(32) NULL,
    name VARCHAR(255) NOT NULL,
    thumbnail VARCHAR(500) NOT NULL,
    lowres VARCHAR(500) NOT NULL,
    highres VARCHAR(500) NOT NULL,
    fileHash CHAR(32) NULL,
    categories VARCHAR(500) NULL,
    tags VARCHAR(500) NULL,
    designerName VARCHAR(100) NULL,
    editorName VARCHAR(100) NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (id, productType)
);

-- The backgrounds of a theme.
CREATE TABLE ThemeBackgrounds (
    themeID INT NOT NULL,
    backgroundID CHAR(32) NOT NULL,
    sortOrder INT NOT NULL DEFAULT 0,
    PRIMARY KEY (themeID, backgroundID),
    FOREIGN KEY (themeID) REFERENCES Themes (id)
);

-- Orders, payment and render jobs --------------------------------------------------------------------------

-- The server's payment switches and the gateway's merchant login (one row).
CREATE TABLE ServerState (
    id INT NOT NULL PRIMARY KEY,
    processPayments BOOL NOT NULL,
    processPaypalPayments BOOL NOT NULL,
    merchantLogin VARCHAR(100) NOT NULL,
    merchantPassword VARCHAR(100) NOT NULL
);

-- An order (the card only masked) and its result from the payment gateway: 0 approved, 10 PayPal pending, else refused.
CREATE TABLE Orders (
    orderNumber VARCHAR(20) NOT NULL PRIMARY KEY,
    seq INT NOT NULL AUTO_INCREMENT UNIQUE,
    accountID CHAR(32) NOT NULL,
    emailAddress VARCHAR(255) NULL,
    billToFirstName VARCHAR(100) NULL,
    billToLastName VARCHAR(100) NULL,
    billToAddress1 VARCHAR(255) NULL,
    billToAddress2 VARCHAR(255) NULL,
    billToCity VARCHAR(100) NULL,
    billToState VARCHAR(50) NULL,
    billToZip VARCHAR(20) NULL,
    billToCountry CHAR(2) NULL,
    billToPhone VARCHAR(30) NULL,
    ccMaskedNumber VARCHAR(30) NULL,
    ccExpMonth INT NOT NULL DEFAULT 0,
    ccExpYear INT NOT NULL DEFAULT 0,
    paymentGateway VARCHAR(100) NULL,
    paymentResult VARCHAR(255) NULL,
    verisignResultCode INT NOT NULL DEFAULT 0,
    payPalToken VARCHAR(64) NULL,
    couponCode VARCHAR(30) NULL,
    subTotal DECIMAL(10, 2) NOT NULL,
    shippingTotal DECIMAL(10, 2) NOT NULL,
    taxesTotal DECIMAL(10, 2) NOT NULL,
    internationalSurchargeTotal DECIMAL(10, 2) NOT NULL,
    couponDiscount DECIMAL(10, 2) NOT NULL,
    giftCardAmount DECIMAL(10, 2) NOT NULL,
    picabucksAmount DECIMAL(10, 2) NOT NULL,
    orderTotal DECIMAL(10, 2) NOT NULL,
    brandID INT NULL,
    doNotDeliver BOOL NOT NULL DEFAULT 0,
    doNotDispatch BOOL NOT NULL DEFAULT 0,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE OrderItems (
    orderNumber VARCHAR(20) NOT NULL,
    line INT NOT NULL,
    shipToFirstName VARCHAR(100) NULL,
    shipToLastName VARCHAR(100) NULL,
    shipToAddress1 VARCHAR(255) NULL,
    shipToAddress2 VARCHAR(255) NULL,
    shipToCity VARCHAR(100) NULL,
    shipToState VARCHAR(50) NULL,
    shipToZip VARCHAR(20) NULL,
    shipToCountry CHAR(2) NULL,
    shipToPhone VARCHAR(30) NULL,
    shippingMethod VARCHAR(20) NULL,
    projectPK VARCHAR(40) NULL,
    projectAccountID CHAR(32) NULL,
    userProjectSharedPK BIGINT NOT NULL DEFAULT 0,
    projectTitle VARCHAR(255) NULL,
    productPK VARCHAR(10) NULL,
    productStylePK VARCHAR(10) NULL,
    sku VARCHAR(40) NULL,
    description VARCHAR(255) NULL,
    printedPageCount INT NOT NULL DEFAULT 0,
    quantity INT NOT NULL,
    layflat BOOL NOT NULL DEFAULT 0,
    pageID VARCHAR(40) NULL,
    basePrice DECIMAL(10, 2) NOT NULL,
    itemShipping DECIMAL(10, 2) NOT NULL,
    itemTax DECIMAL(10, 2) NOT NULL,
    itemSurcharge DECIMAL(10, 2) NOT NULL,
    PRIMARY KEY (orderNumber, line),
    FOREIGN KEY (orderNumber) REFERENCES Orders (orderNumber)
);

CREATE TABLE OrderGiftCards (
    orderNumber VARCHAR(20) NOT NULL,
    code VARCHAR(30) NOT NULL,
    amount DECIMAL(10, 2) NOT NULL,
    PRIMARY KEY (orderNumber, code)
);

-- The render jobs of the ordered items: Q queued, X waiting for payment, R rendering (claimed by a server), then the
-- lab's statuses.
CREATE TABLE RendererJobs (
    pk INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    orderNumber VARCHAR(20) NOT NULL,
    orderLine INT NOT NULL,
    status CHAR(1) NOT NULL,
    server VARCHAR(100) NULL,
    message VARCHAR(500) NULL,
    managerOverride VARCHAR(10) NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    updated DATETIME NULL,
    UNIQUE (orderNumber, orderLine)
);

-- The outgoing mail queue, which another process sends.
CREATE TABLE UserEmails (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    accountID CHAR(32) NULL,
    fromAddress VARCHAR(255) NULL,
    toAddresses VARCHAR(1000) NOT NULL,
    bccAddresses VARCHAR(1000) NULL,
    subject VARCHAR(255) NULL,
    bodyText MEDIUMTEXT NOT NULL,
    htmlBody BOOL NOT NULL,
    emailType VARCHAR(20) NULL,
    created DATETIME NOT NULL,
    sent DATETIME NULL
);

DELIMITER //

-- The holidays of the groups in a comma-terminated list ("US,CA,"), or of every group when none is given,
-- named in the language asked for (English where there is no translation).
CREATE PROCEDURE GetHolidays(IN `groups` VARCHAR(128), IN `language` VARCHAR(10))
BEGIN
    SELECT h.holidayGroupPK,
           en.resourceValue AS enResourceValue,
           COALESCE(loc.resourceValue, en.resourceValue) AS resourceValue,
           h.isCalculated, h.month, h.day, h.duration
    FROM Holidays h
    JOIN Resources en ON en.resourceKey = h.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = h.resourceKey AND loc.language = COALESCE(`language`, 'en')
    WHERE `groups` IS NULL OR FIND_IN_SET(h.holidayGroupPK, `groups`) > 0
    ORDER BY h.holidayGroupPK, h.holidayPK;
END //

CREATE PROCEDURE GetAccountByID(IN accountID CHAR(32))
BEGIN
    SELECT * FROM Accounts WHERE id = accountID;
END //

CREATE PROCEDURE GetAccountByEmail(IN emailAddress VARCHAR(255))
BEGIN
    SELECT * FROM Accounts WHERE email = emailAddress;
END //

-- The installation's unverified account, made when it has none.
CREATE PROCEDURE RegisterUnverifiedAccount(IN installationID CHAR(32), IN siteID VARCHAR(50), IN isTest BOOL)
BEGIN
    INSERT IGNORE INTO Accounts (id, email, installationID, siteID, isTest)
        VALUES (REPLACE(UUID(), '-', ''), installationID, installationID, siteID, isTest);
    SELECT * FROM Accounts WHERE email = installationID;
END //

-- A new verified account, or the given unverified one made verified.
CREATE PROCEDURE RegisterAccount(IN accountID CHAR(32), IN email VARCHAR(255), IN passwordHash VARCHAR(100),
    IN installationID CHAR(32), IN siteID VARCHAR(50), IN firstName VARCHAR(100), IN lastName VARCHAR(100),
    IN zipCode VARCHAR(20), IN initialProductID TINYINT UNSIGNED, IN roleID INT, IN createSource VARCHAR(50), IN brandID INT)
BEGIN
    IF accountID IS NOT NULL AND EXISTS (SELECT 1 FROM Accounts a WHERE a.id = accountID AND a.isVerified = 0) THEN
        UPDATE Accounts a SET a.email = email, a.passwordHash = passwordHash, a.isVerified = 1, a.siteID = COALESCE(siteID, a.siteID),
            a.firstName = firstName, a.lastName = lastName, a.zipCode = zipCode, a.initialProductID = initialProductID,
            a.roleID = roleID, a.createSource = createSource, a.brandID = brandID
        WHERE a.id = accountID;
    ELSE
        SET accountID = REPLACE(UUID(), '-', '');
        INSERT INTO Accounts (id, email, passwordHash, isVerified, installationID, siteID, firstName, lastName, zipCode,
            initialProductID, roleID, createSource, brandID)
        VALUES (accountID, email, passwordHash, 1, installationID, siteID, firstName, lastName, zipCode,
            initialProductID, roleID, createSource, brandID);
    END IF;
    SELECT * FROM Accounts a WHERE a.id = accountID;
END //

CREATE PROCEDURE UpdateAccountEmail(IN accountID CHAR(32), IN email VARCHAR(255))
BEGIN
    UPDATE Accounts a SET a.email = email WHERE a.id = accountID;
END //

CREATE PROCEDURE UpdateAccountName(IN accountID CHAR(32), IN firstName VARCHAR(100), IN lastName VARCHAR(100))
BEGIN
    UPDATE Accounts a SET a.firstName = firstName, a.lastName = lastName WHERE a.id = accountID;
END //

CREATE PROCEDURE UpdateAccountPassword(IN accountID CHAR(32), IN passwordHash VARCHAR(100))
BEGIN
    UPDATE Accounts a SET a.passwordHash = passwordHash WHERE a.id = accountID;
END //

CREATE PROCEDURE AddEmailSignup(IN email VARCHAR(255), IN accountID CHAR(32), IN installationID CHAR(32), IN ipAddress VARCHAR(45))
BEGIN
    INSERT INTO EmailSignups (email, accountID, installationID, ipAddress)
        VALUES (email, accountID, installationID, ipAddress)
        ON DUPLICATE KEY UPDATE EmailSignups.accountID = COALESCE(accountID, EmailSignups.accountID);
END //

CREATE PROCEDURE GetAccountXmlSettings(IN accountID CHAR(32), IN settingsName VARCHAR(50))
BEGIN
    SELECT s.xml FROM AccountXmlSettings s WHERE s.accountID = accountID AND s.settingsName = settingsName;
END //

CREATE PROCEDURE SaveAccountXmlSettings(IN accountID CHAR(32), IN settingsName VARCHAR(50), IN xml MEDIUMTEXT)
BEGIN
    INSERT INTO AccountXmlSettings (accountID, settingsName, xml) VALUES (accountID, settingsName, xml)
        ON DUPLICATE KEY UPDATE AccountXmlSettings.xml = xml;
END //

-- User projects: the latest document of a project is committed over the previous one.
CREATE PROCEDURE CommitUserProject(IN accountID CHAR(32), IN clientID CHAR(32), IN installationID CHAR(32),
    IN parentProjectID BIGINT, IN name VARCHAR(255), IN productTypeID INT, IN productSubTypeID INT, IN projectXMLVersion INT,
    IN pageCount INT, IN accessAnywhere BOOL, IN advisorRole BOOL, IN xml MEDIUMTEXT)
BEGIN
    INSERT INTO UserProjects (accountID, clientID, installationID, parentProjectID, name, productTypeID, productSubTypeID,
        projectXMLVersion, pageCount, accessAnywhere, advisorRole, xml)
    VALUES (accountID, clientID, installationID, parentProjectID, name, productTypeID, productSubTypeID,
        projectXMLVersion, pageCount, accessAnywhere, advisorRole, xml)
    ON DUPLICATE KEY UPDATE UserProjects.installationID = installationID, UserProjects.parentProjectID = parentProjectID,
        UserProjects.name = name, UserProjects.productTypeID = productTypeID, UserProjects.productSubTypeID = productSubTypeID,
        UserProjects.projectXMLVersion = projectXMLVersion, UserProjects.pageCount = pageCount,
        UserProjects.accessAnywhere = accessAnywhere, UserProjects.advisorRole = advisorRole, UserProjects.xml = xml,
        UserProjects.modified = CURRENT_TIMESTAMP;
    SELECT p.id FROM UserProjects p WHERE p.accountID = accountID AND p.clientID = clientID;
END //

-- The owner of a project, when the account may act on it (the owner, or one of the project's team).
CREATE PROCEDURE GetUserProjectOwner(IN projectID BIGINT, IN accountID CHAR(32))
BEGIN
    SELECT p.accountID, p.clientID FROM UserProjects p
    WHERE p.id = projectID AND (p.accountID = accountID OR EXISTS (SELECT 1 FROM ProjectTeam t WHERE t.projectID = p.id AND t.accountID = accountID));
END //

CREATE PROCEDURE GetUserProject(IN accountID CHAR(32), IN clientID CHAR(32))
BEGIN
    SELECT * FROM UserProjects p WHERE p.accountID = accountID AND p.clientID = clientID;
END //

CREATE PROCEDURE GetUserProjects(IN accountID CHAR(32))
BEGIN
    SELECT p.id AS projectID, p.clientID, p.name, p.pageCount, p.modified
    FROM UserProjects p WHERE p.accountID = accountID ORDER BY p.modified DESC, p.id DESC;
END //

-- Which of the images (a comma list of client ids) the account has uploaded or uses, with their original files.
CREATE PROCEDURE GetUploadedUserImages(IN accountID CHAR(32), IN clientIDs MEDIUMTEXT)
BEGIN
    SELECT i.clientID, i.quality, f.filePath, f.fileHash
    FROM UserImages i LEFT JOIN UserImageFiles f ON f.userImageID = i.id AND f.imageType = 0
    WHERE (i.accountID = accountID OR EXISTS (SELECT 1 FROM AccountImages ai WHERE ai.imagePK = i.id AND ai.accountID = accountID))
        AND FIND_IN_SET(i.clientID, clientIDs) > 0;
END //

-- Publishes the project's current document as the version; gives the number of projects found (0 or 1).
CREATE PROCEDURE PublishUserProject(IN accountID CHAR(32), IN clientID CHAR(32), IN installationID CHAR(32), IN versionID CHAR(32))
BEGIN
    INSERT INTO PublishedUserProjects (projectID, versionID, installationID, xml)
        SELECT p.id, versionID, installationID, p.xml FROM UserProjects p WHERE p.accountID = accountID AND p.clientID = clientID
        ON DUPLICATE KEY UPDATE PublishedUserProjects.xml = VALUES(xml), PublishedUserProjects.published = CURRENT_TIMESTAMP(3);
    SELECT COUNT(*) AS found FROM UserProjects p WHERE p.accountID = accountID AND p.clientID = clientID;
END //

-- Removes the project's published versions; gives the number of projects found (0 or 1).
CREATE PROCEDURE UnPublishUserProject(IN accountID CHAR(32), IN clientID CHAR(32))
BEGIN
    DELETE v FROM PublishedUserProjects v JOIN UserProjects p ON p.id = v.projectID
        WHERE p.accountID = accountID AND p.clientID = clientID;
    SELECT COUNT(*) AS found FROM UserProjects p WHERE p.accountID = accountID AND p.clientID = clientID;
END //

-- A published version of the project (the latest when versionID is null).
CREATE PROCEDURE GetPublishedUserProject(IN accountID CHAR(32), IN clientID CHAR(32), IN projectID BIGINT, IN versionID CHAR(32))
BEGIN
    SELECT p.id, p.clientID, v.versionID, v.xml
    FROM UserProjects p JOIN PublishedUserProjects v ON v.projectID = p.id
    WHERE p.accountID = accountID AND p.clientID = clientID AND (projectID IS NULL OR projectID <= 0 OR p.id = projectID)
        AND (versionID IS NULL OR v.versionID = versionID)
    ORDER BY v.published DESC LIMIT 1;
END //

-- The account's published versions of the projects in a document format version.
CREATE PROCEDURE UserProjectPublishList(IN accountID CHAR(32), IN projectXMLVersion INT)
BEGIN
    SELECT p.id, p.clientID, p.name, v.versionID, v.published
    FROM UserProjects p JOIN PublishedUserProjects v ON v.projectID = p.id
    WHERE p.accountID = accountID AND p.projectXMLVersion = projectXMLVersion
    ORDER BY p.id, v.published;
END //

-- The ads made for a project, with their owners.
CREATE PROCEDURE GetProjectAds(IN projectID BIGINT)
BEGIN
    SELECT p.id, p.clientID, p.name, a.email, p.xml
    FROM UserProjects p JOIN Accounts a ON a.id = p.accountID
    WHERE p.parentProjectID = projectID ORDER BY p.id;
END //

-- A project with its owner's e-mail address and name.
CREATE PROCEDURE GetUserProjectWithOwner(IN projectID BIGINT)
BEGIN
    SELECT p.id, p.name, a.email, a.firstName FROM UserProjects p JOIN Accounts a ON a.id = p.accountID WHERE p.id = projectID;
END //

-- Marks the account's project finalized; gives the number of projects found (0 or 1).
CREATE PROCEDURE FinalizeUserProject(IN projectID BIGINT, IN accountID CHAR(32))
BEGIN
    UPDATE UserProjects p SET p.finalized = COALESCE(p.finalized, CURRENT_TIMESTAMP) WHERE p.id = projectID AND p.accountID = accountID;
    SELECT COUNT(*) AS found FROM UserProjects p WHERE p.id = projectID AND p.accountID = accountID;
END //

-- User images ------------------------------------------------------------------------------------------

CREATE PROCEDURE GetS3Buckets()
BEGIN
    SELECT * FROM S3Buckets ORDER BY id;
END //

-- Registers a stored file of the account's image (the image is made on its first file) and gives the image's id.
-- The original (imageType 0) also sets the image's details.
CREATE PROCEDURE RegisterUserImage(IN accountID CHAR(32), IN clientID CHAR(32), IN imageType INT, IN userImageID BIGINT,
    IN filePath VARCHAR(500), IN bucketID TINYINT UNSIGNED, IN fileHash CHAR(32), IN quality INT, IN fileSize INT,
    IN installationID CHAR(32), IN thirdPartyUploadEmail VARCHAR(255), IN thirdPartyUploadProjectID BIGINT, IN exif TEXT)
BEGIN
    IF userImageID IS NULL THEN
        INSERT INTO UserImages (accountID, clientID, installationID, quality, thirdPartyUploadEmail, thirdPartyUploadProjectID, exif)
            VALUES (accountID, clientID, installationID, quality, thirdPartyUploadEmail, thirdPartyUploadProjectID, exif)
            ON DUPLICATE KEY UPDATE UserImages.modified = CURRENT_TIMESTAMP;
        SELECT i.id INTO userImageID FROM UserImages i WHERE i.accountID = accountID AND i.clientID = clientID;
    END IF;
    IF imageType = 0 THEN
        UPDATE UserImages i SET i.installationID = installationID, i.quality = quality, i.thirdPartyUploadEmail = thirdPartyUploadEmail,
            i.thirdPartyUploadProjectID = thirdPartyUploadProjectID, i.exif = exif, i.modified = CURRENT_TIMESTAMP
        WHERE i.id = userImageID;
    END IF;
    INSERT INTO UserImageFiles (userImageID, imageType, filePath, bucketID, fileHash, fileSize)
        VALUES (userImageID, imageType, filePath, bucketID, fileHash, fileSize)
        ON DUPLICATE KEY UPDATE UserImageFiles.filePath = filePath, UserImageFiles.bucketID = bucketID,
            UserImageFiles.fileHash = fileHash, UserImageFiles.fileSize = fileSize;
    SELECT userImageID AS id;
END //

-- Marks the account's image changed; gives the number of images found (0 or 1).
CREATE PROCEDURE TouchUserImage(IN accountID CHAR(32), IN clientID CHAR(32))
BEGIN
    UPDATE UserImages i SET i.modified = CURRENT_TIMESTAMP WHERE i.accountID = accountID AND i.clientID = clientID;
    SELECT COUNT(*) AS found FROM UserImages i WHERE i.accountID = accountID AND i.clientID = clientID;
END //

-- An image the account has uploaded or uses, with its original file.
CREATE PROCEDURE GetUserImage(IN accountID CHAR(32), IN clientID CHAR(32))
BEGIN
    SELECT i.id, i.clientID, i.quality, f.filePath, f.fileHash
    FROM UserImages i LEFT JOIN UserImageFiles f ON f.userImageID = i.id AND f.imageType = 0
    WHERE i.clientID = clientID
        AND (i.accountID = accountID OR EXISTS (SELECT 1 FROM AccountImages ai WHERE ai.imagePK = i.id AND ai.accountID = accountID))
    ORDER BY i.accountID = accountID DESC LIMIT 1;
END //

CREATE PROCEDURE GetUserImageByEmail(IN emailAddress VARCHAR(255), IN clientID CHAR(32))
BEGIN
    SELECT i.id, i.clientID, i.quality, f.filePath, f.fileHash
    FROM UserImages i JOIN Accounts a ON a.id = i.accountID
    LEFT JOIN UserImageFiles f ON f.userImageID = i.id AND f.imageType = 0
    WHERE a.email = emailAddress AND i.clientID = clientID;
END //

CREATE PROCEDURE GetUserUpload(IN accountID CHAR(32), IN filename VARCHAR(255), IN extension VARCHAR(10), IN projectID BIGINT)
BEGIN
    SELECT u.pk FROM UserUploads u
    WHERE u.accountID = accountID AND u.filename <=> filename AND u.extension = extension AND u.projectID = projectID
    ORDER BY u.pk DESC LIMIT 1;
END //

CREATE PROCEDURE InsertUserUpload(IN accountID CHAR(32), IN url VARCHAR(500), IN filename VARCHAR(255), IN extension VARCHAR(10),
    IN status VARCHAR(20), IN progress INT, IN message VARCHAR(255), IN projectID BIGINT)
BEGIN
    INSERT INTO UserUploads (accountID, url, filename, extension, status, progress, message, projectID)
        VALUES (accountID, url, filename, extension, status, progress, message, projectID);
    SELECT LAST_INSERT_ID() AS pk;
END //

CREATE PROCEDURE GetUserProjectByID(IN projectID BIGINT)
BEGIN
    SELECT * FROM UserProjects p WHERE p.id = projectID;
END //

-- Stores the URL of a project's thumbnail (scThumbnailURL for the store client's).
CREATE PROCEDURE UpdateUserProjectThumbnail(IN projectID BIGINT, IN url VARCHAR(500), IN isSC BOOL)
BEGIN
    UPDATE UserProjects p SET p.thumbnailURL = IF(isSC, p.thumbnailURL, url), p.scThumbnailURL = IF(isSC, url, p.scThumbnailURL)
    WHERE p.id = projectID;
END //

-- Sharing, proofs and collaboration ------------------------------------------------------------------

-- Shares the account's project as the posted document; gives the share's id, none when the account has no such project.
CREATE PROCEDURE ShareUserProject(IN accountID CHAR(32), IN clientID CHAR(32), IN ratio DOUBLE, IN xml MEDIUMTEXT)
BEGIN
    INSERT INTO UserProjectShared (accountID, clientID, projectID, ratio, xml)
        SELECT accountID, clientID, p.id, ratio, xml FROM UserProjects p WHERE p.accountID = accountID AND p.clientID = clientID;
    IF ROW_COUNT() > 0 THEN
        SELECT LAST_INSERT_ID() AS id;
    END IF;
END //

CREATE PROCEDURE GetUserProjectShared(IN sharePK BIGINT)
BEGIN
    SELECT s.id, s.accountID, s.clientID, s.ratio, s.xml FROM UserProjectShared s WHERE s.id = sharePK;
END //

-- The account's shares between the dates (either may be null), the latest first.
CREATE PROCEDURE GetUserProjectShares(IN accountID CHAR(32), IN fromDate DATETIME, IN toDate DATETIME)
BEGIN
    SELECT s.id, s.clientID, s.projectID, p.name, s.shared
    FROM UserProjectShared s JOIN UserProjects p ON p.id = s.projectID
    WHERE s.accountID = accountID AND (fromDate IS NULL OR s.shared >= fromDate) AND (toDate IS NULL OR s.shared <= toDate)
    ORDER BY s.shared DESC, s.id DESC;
END //

-- Records a proof asked for the account's project; gives the number of projects found (0 or 1).
CREATE PROCEDURE RequestUserProjectProof(IN projectID BIGINT, IN accountID CHAR(32), IN clientID CHAR(32), IN proofType INT,
    IN pagesToRender VARCHAR(1000), IN xml MEDIUMTEXT)
BEGIN
    INSERT INTO ProofRequests (projectID, accountID, clientID, proofType, pagesToRender, xml)
        SELECT p.id, accountID, clientID, proofType, pagesToRender, xml FROM UserProjects p
        WHERE p.id = projectID AND p.accountID = accountID AND p.clientID = clientID;
    SELECT ROW_COUNT() AS found;
END //

-- Invites the e-mail address to the project, when the account may act on it; gives the invitation's id and the
-- project's name, nothing otherwise.
CREATE PROCEDURE AddCollaborationRequest(IN accountID CHAR(32), IN projectID BIGINT, IN email VARCHAR(255), IN role VARCHAR(50), IN xml MEDIUMTEXT)
BEGIN
    INSERT INTO CollaborationRequests (projectID, fromAccountID, email, role, xml)
        SELECT p.id, accountID, email, role, xml FROM UserProjects p
        WHERE p.id = projectID AND (p.accountID = accountID OR EXISTS (SELECT 1 FROM ProjectTeam t WHERE t.projectID = p.id AND t.accountID = accountID));
    IF ROW_COUNT() > 0 THEN
        SELECT LAST_INSERT_ID() AS id, p.name FROM UserProjects p WHERE p.id = projectID;
    END IF;
END //

-- The account whose e-mail address was invited joins the project's team; gives the project's id, nothing when the
-- invitation is not the account's.
CREATE PROCEDURE AcceptCollaborationRequest(IN accountID CHAR(32), IN requestID BIGINT)
BEGIN
    DECLARE invitedProject BIGINT DEFAULT NULL;
    DECLARE invitedRole VARCHAR(50);
    SELECT r.projectID, r.role INTO invitedProject, invitedRole FROM CollaborationRequests r JOIN Accounts a ON a.email = r.email
        WHERE r.id = requestID AND a.id = accountID AND (r.acceptedBy IS NULL OR r.acceptedBy = accountID);
    IF invitedProject IS NOT NULL THEN
        UPDATE CollaborationRequests r SET r.acceptedBy = accountID WHERE r.id = requestID;
        INSERT IGNORE INTO ProjectTeam (projectID, accountID, role) VALUES (invitedProject, accountID, invitedRole);
        SELECT invitedProject AS projectID;
    END IF;
END //

-- The project's owner and team.
CREATE PROCEDURE GetProjectTeam(IN projectID BIGINT)
BEGIN
    SELECT a.id, a.email, a.firstName, a.lastName, 'owner' AS role, 1 AS isOwner
        FROM UserProjects p JOIN Accounts a ON a.id = p.accountID WHERE p.id = projectID
    UNION ALL
    SELECT a.id, a.email, a.firstName, a.lastName, t.role, 0 FROM ProjectTeam t JOIN Accounts a ON a.id = t.accountID WHERE t.projectID = projectID
    ORDER BY isOwner DESC, email;
END //

-- Changes (remove 0) or removes (remove 1) a member of the project's team, when the account owns the project;
-- gives the number of projects found (0 or 1).
CREATE PROCEDURE UpdateProjectTeamMember(IN accountID CHAR(32), IN projectID BIGINT, IN memberID CHAR(32), IN role VARCHAR(50), IN remove BOOL)
BEGIN
    IF EXISTS (SELECT 1 FROM UserProjects p WHERE p.id = projectID AND p.accountID = accountID) THEN
        IF remove THEN
            DELETE FROM ProjectTeam WHERE ProjectTeam.projectID = projectID AND ProjectTeam.accountID = memberID;
            DELETE FROM SectionCheckouts WHERE SectionCheckouts.projectID = projectID AND SectionCheckouts.accountID = memberID;
        ELSE
            UPDATE ProjectTeam t SET t.role = role WHERE t.projectID = projectID AND t.accountID = memberID;
        END IF;
        SELECT 1 AS found;
    ELSE
        SELECT 0 AS found;
    END IF;
END //

-- Checks the section out to the account, or takes it from another holder when the project's owner overrides;
-- gives the holder afterwards (found 0 when the account may not act on the project).
CREATE PROCEDURE CheckoutProjectSection(IN accountID CHAR(32), IN projectID BIGINT, IN installationID CHAR(32), IN sectionID CHAR(32), IN overrideOwner BOOL)
BEGIN
    DECLARE isOwner BOOL DEFAULT NULL;
    SELECT p.accountID = accountID INTO isOwner FROM UserProjects p
        WHERE p.id = projectID AND (p.accountID = accountID OR EXISTS (SELECT 1 FROM ProjectTeam t WHERE t.projectID = p.id AND t.accountID = accountID));
    IF isOwner IS NULL THEN
        SELECT 0 AS found;
    ELSE
        INSERT INTO SectionCheckouts (projectID, sectionID, accountID, installationID) VALUES (projectID, sectionID, accountID, installationID)
            ON DUPLICATE KEY UPDATE
                SectionCheckouts.installationID = IF(SectionCheckouts.accountID = accountID OR (overrideOwner AND isOwner), installationID, SectionCheckouts.installationID),
                SectionCheckouts.since = IF(SectionCheckouts.accountID = accountID OR (overrideOwner AND isOwner), CURRENT_TIMESTAMP, SectionCheckouts.since),
                SectionCheckouts.accountID = IF(SectionCheckouts.accountID = accountID OR (overrideOwner AND isOwner), accountID, SectionCheckouts.accountID);
        SELECT 1 AS found, c.accountID, a.email, c.since FROM SectionCheckouts c JOIN Accounts a ON a.id = c.accountID
            WHERE c.projectID = projectID AND c.sectionID = sectionID;
    END IF;
END //

-- Checks the section in, when the account holds it or the project's owner overrides; gives found 0 when the account
-- may not act on the project, and the holder when another account keeps it.
CREATE PROCEDURE CheckinProjectSection(IN accountID CHAR(32), IN projectID BIGINT, IN sectionID CHAR(32), IN overrideOwner BOOL)
BEGIN
    DECLARE isOwner BOOL DEFAULT NULL;
    SELECT p.accountID = accountID INTO isOwner FROM UserProjects p
        WHERE p.id = projectID AND (p.accountID = accountID OR EXISTS (SELECT 1 FROM ProjectTeam t WHERE t.projectID = p.id AND t.accountID = accountID));
    IF isOwner IS NULL THEN
        SELECT 0 AS found;
    ELSE
        DELETE FROM SectionCheckouts WHERE SectionCheckouts.projectID = projectID AND SectionCheckouts.sectionID = sectionID
            AND (SectionCheckouts.accountID = accountID OR (overrideOwner AND isOwner));
        SELECT 1 AS found, (SELECT c.accountID FROM SectionCheckouts c WHERE c.projectID = projectID AND c.sectionID = sectionID) AS accountID;
    END IF;
END //

-- The project's checked-out sections, when the account may act on it.
CREATE PROCEDURE GetProjectSectionCheckouts(IN accountID CHAR(32), IN projectID BIGINT)
BEGIN
    SELECT c.sectionID, a.email, c.since FROM SectionCheckouts c JOIN Accounts a ON a.id = c.accountID JOIN UserProjects p ON p.id = c.projectID
    WHERE c.projectID = projectID AND (p.accountID = accountID OR EXISTS (SELECT 1 FROM ProjectTeam t WHERE t.projectID = p.id AND t.accountID = accountID))
    ORDER BY c.since, c.sectionID;
END //

-- Layouts, sections, backgrounds and MDS resources --------------------------------------------------

-- The layout categories of a client type (all with -1), named in the language (English, or their own name, else).
CREATE PROCEDURE GetLayoutCategories(IN clientTypeID INT, IN `language` VARCHAR(10))
BEGIN
    SELECT c.id, c.parentID, c.clientTypeID, COALESCE(loc.resourceValue, en.resourceValue, c.name) AS name,
        (SELECT COUNT(*) FROM LayoutCategoryLayouts l WHERE l.layoutCategoryPK = c.id) AS layouts
    FROM LayoutCategories c
    LEFT JOIN Resources en ON en.resourceKey = c.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = c.resourceKey AND loc.language = `language`
    WHERE clientTypeID IS NULL OR clientTypeID < 0 OR c.clientTypeID = clientTypeID
    ORDER BY c.id;
END //

-- The layouts of a client type and category (either may be null), with their categories.
CREATE PROCEDURE GetLayouts(IN clientTypeID INT, IN layoutCategoryPK INT)
BEGIN
    SELECT l.id, l.clientTypeID, l.applyTo,
        (SELECT GROUP_CONCAT(cl.layoutCategoryPK ORDER BY cl.layoutCategoryPK) FROM LayoutCategoryLayouts cl WHERE cl.layoutPK = l.id) AS categories
    FROM Layouts l
    WHERE (clientTypeID IS NULL OR l.clientTypeID = clientTypeID)
        AND (layoutCategoryPK IS NULL OR EXISTS (SELECT 1 FROM LayoutCategoryLayouts cl WHERE cl.layoutPK = l.id AND cl.layoutCategoryPK = layoutCategoryPK))
    ORDER BY l.created, l.id;
END //

CREATE PROCEDURE GetLayoutWells(IN layoutPK CHAR(32))
BEGIN
    SELECT * FROM LayoutWells w WHERE w.layoutPK = layoutPK ORDER BY w.pageIndex;
END //

CREATE PROCEDURE GetLayoutCaptions(IN layoutPK CHAR(32))
BEGIN
    SELECT * FROM LayoutCaptions c WHERE c.layoutPK = layoutPK ORDER BY c.captionIndex;
END //

-- A new layout; gives its id.
CREATE PROCEDURE AddNewLayout(IN clientTypeID INT, IN applyTo VARCHAR(20), IN author CHAR(32))
BEGIN
    DECLARE layoutPK CHAR(32) DEFAULT REPLACE(UUID(), '-', '');
    INSERT INTO Layouts (id, clientTypeID, applyTo, author) VALUES (layoutPK, clientTypeID, applyTo, author);
    SELECT layoutPK;
END //

CREATE PROCEDURE AddLayoutWell(IN layoutPK CHAR(32), IN pageIndex INT, IN shadow TINYINT, IN whiteBorder TINYINT, IN layoutX FLOAT,
    IN layoutY FLOAT, IN layoutRotation FLOAT, IN layoutWidth FLOAT, IN layoutHeight FLOAT, IN maskShape VARCHAR(100))
BEGIN
    INSERT INTO LayoutWells (layoutPK, pageIndex, shadow, whiteBorder, layoutX, layoutY, layoutRotation, layoutWidth, layoutHeight, maskShape)
        VALUES (layoutPK, pageIndex, shadow, whiteBorder, layoutX, layoutY, layoutRotation, layoutWidth, layoutHeight, maskShape);
END //

CREATE PROCEDURE AddLayoutCaption(IN layoutPK CHAR(32), IN captionLocationX FLOAT, IN captionLocationY FLOAT, IN captionWidth FLOAT,
    IN captionHeight FLOAT, IN captionJustification VARCHAR(10), IN fontPK VARCHAR(100), IN fontSize FLOAT, IN fontStyle VARCHAR(10),
    IN fontColor VARCHAR(20), IN captionIndex INT)
BEGIN
    INSERT INTO LayoutCaptions (layoutPK, captionIndex, captionLocationX, captionLocationY, captionWidth, captionHeight,
        captionJustification, fontPK, fontSize, fontStyle, fontColor)
        VALUES (layoutPK, captionIndex, captionLocationX, captionLocationY, captionWidth, captionHeight,
        captionJustification, fontPK, fontSize, fontStyle, fontColor);
END //

CREATE PROCEDURE AddLayoutToCategory(IN layoutCategoryPK INT, IN layoutPK CHAR(32))
BEGIN
    INSERT INTO LayoutCategoryLayouts (layoutCategoryPK, layoutPK) VALUES (layoutCategoryPK, layoutPK);
END //

-- The MDS layouts of a product sub type (any with null) and category (any with null), of a status (any with null).
CREATE PROCEDURE GetMDSLayouts(IN type INT, IN category INT, IN status CHAR(1))
BEGIN
    SELECT * FROM MDSLayouts m
    WHERE (type IS NULL OR m.type = type) AND (category IS NULL OR m.category = category OR m.subcategory = category)
        AND (status IS NULL OR m.status = status)
    ORDER BY m.type, m.isCategoryDefault DESC, m.name, m.id;
END //

-- Saves an MDS layout (a new one with status W); a new sub category (newSubcategory) goes under the category, and a
-- category default takes the place of the category's previous one. Gives the layouts found (0 or 1).
CREATE PROCEDURE SaveMDSLayout(IN id CHAR(32), IN isNew BOOL, IN type INT, IN clientTypeId INT, IN layoutXml MEDIUMTEXT, IN authorId VARCHAR(100),
    IN category INT, IN subcategory INT, IN newSubcategory VARCHAR(100), IN name VARCHAR(255), IN makeCategoryDefault BOOL)
BEGIN
    IF newSubcategory IS NOT NULL THEN
        INSERT INTO LayoutCategories (parentID, clientTypeID, name) VALUES (category, clientTypeId, newSubcategory);
        SET subcategory = LAST_INSERT_ID();
    END IF;
    IF isNew THEN
        INSERT INTO MDSLayouts (id, type, clientTypeId, layoutXml, authorId, category, subcategory, name)
            VALUES (id, type, clientTypeId, layoutXml, authorId, category, subcategory, name);
    ELSE
        UPDATE MDSLayouts m SET m.type = type, m.clientTypeId = clientTypeId, m.layoutXml = layoutXml, m.authorId = authorId,
            m.category = category, m.subcategory = subcategory, m.name = name, m.modified = CURRENT_TIMESTAMP
        WHERE m.id = id;
    END IF;
    IF makeCategoryDefault AND EXISTS (SELECT 1 FROM MDSLayouts m WHERE m.id = id) THEN
        UPDATE MDSLayouts m SET m.isCategoryDefault = (m.id = id) WHERE m.category = category AND m.type = type;
    END IF;
    SELECT COUNT(*) AS found FROM MDSLayouts m WHERE m.id = id;
END //

CREATE PROCEDURE UpdateMDSLayoutStatus(IN id CHAR(32), IN type INT, IN clientTypeId INT, IN status CHAR(1))
BEGIN
    UPDATE MDSLayouts m SET m.status = status, m.modified = CURRENT_TIMESTAMP WHERE m.id = id AND m.type = type AND m.clientTypeId = clientTypeId;
    SELECT COUNT(*) AS found FROM MDSLayouts m WHERE m.id = id AND m.type = type AND m.clientTypeId = clientTypeId;
END //

-- The layouts with no MDS layout yet.
CREATE PROCEDURE GetLayoutsToConvert()
BEGIN
    SELECT l.id, l.clientTypeID, l.applyTo, l.author,
        (SELECT MIN(cl.layoutCategoryPK) FROM LayoutCategoryLayouts cl WHERE cl.layoutPK = l.id) AS category
    FROM Layouts l WHERE NOT EXISTS (SELECT 1 FROM MDSLayouts m WHERE m.id = l.id);
END //

-- The number of MDS layouts and themes in a status, by client type.
CREATE PROCEDURE GetStatusCounts(IN status CHAR(1))
BEGIN
    SELECT 'layouts' AS kind, m.clientTypeId, COUNT(*) AS count FROM MDSLayouts m WHERE m.status = status GROUP BY m.clientTypeId
    UNION ALL
    SELECT 'themes', t.clientTypeID, COUNT(*) FROM Themes t WHERE t.status = status GROUP BY t.clientTypeID
    ORDER BY kind, clientTypeId;
END //

CREATE PROCEDURE GetThemesByStatus(IN status CHAR(1))
BEGIN
    SELECT t.id, t.name, t.clientTypeID, t.authorID FROM Themes t WHERE t.status = status ORDER BY t.id;
END //

CREATE PROCEDURE GetSections(IN sectionID INT, IN `language` VARCHAR(10))
BEGIN
    SELECT s.id, COALESCE(loc.resourceValue, en.resourceValue, s.resourceKey) AS name
    FROM Sections s
    LEFT JOIN Resources en ON en.resourceKey = s.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = s.resourceKey AND loc.language = `language`
    WHERE sectionID < 0 OR s.id = sectionID
    ORDER BY s.sortOrder, s.id;
END //

CREATE PROCEDURE GetCorners()
BEGIN
    SELECT * FROM Corners ORDER BY id;
END //

-- Adds (or replaces) a resource for a product type.
CREATE PROCEDURE AddMDSResource(IN id CHAR(32), IN productType INT, IN assetType INT, IN ownerID CHAR(32), IN name VARCHAR(255),
    IN thumbnail VARCHAR(500), IN lowres VARCHAR(500), IN highres VARCHAR(500), IN fileHash CHAR(32), IN categories VARCHAR(500),
    IN tags VARCHAR(500), IN designerName VARCHAR(100), IN editorName VARCHAR(100))
BEGIN
    REPLACE INTO MDSResources (id, productType, assetType, ownerID, name, thumbnail, lowres, highres, fileHash, categories, tags, designerName, editorName)
        VALUES (id, productType, assetType, ownerID, name, thumbnail, lowres, highres, fileHash, categories, tags, designerName, editorName);
END //

-- The resources of an id and asset type, for a product type (any with -1).
CREATE PROCEDURE GetMDSResources(IN id CHAR(32), IN assetType INT, IN productType INT)
BEGIN
    SELECT * FROM MDSResources r
    WHERE r.id = id AND r.assetType = assetType AND (productType < 0 OR r.productType = productType)
    ORDER BY r.productType;
END //

-- The backgrounds of a theme (all themes' with null).
CREATE PROCEDURE GetThemeBackgrounds(IN themeID INT)
BEGIN
    SELECT tb.themeID, r.id, r.name, r.thumbnail, r.lowres, r.highres
    FROM ThemeBackgrounds tb JOIN MDSResources r ON r.id = tb.backgroundID AND r.assetType = 1
    WHERE themeID IS NULL OR tb.themeID = themeID
    GROUP BY tb.themeID, r.id
    ORDER BY tb.themeID, tb.sortOrder, r.id;
END //

-- Themes, theme navigation and designs ------------------------------------------------------------------

-- Published themes (the one of the id, or all), with their stored XML.
CREATE PROCEDURE GetThemes(IN themeID INT)
BEGIN
    SELECT t.id, t.name, t.clientTypeID, t.productSubTypeID, t.status, t.xml FROM Themes t
    WHERE t.status = 'P' AND (themeID IS NULL OR t.id = themeID) ORDER BY t.id;
END //

CREATE PROCEDURE GetThemesBySubTypeAndStatus(IN status CHAR(1), IN clientTypeID INT, IN productSubTypeID INT)
BEGIN
    SELECT t.* FROM Themes t
    WHERE t.status = status AND (clientTypeID <= 0 OR t.clientTypeID = clientTypeID) AND (productSubTypeID <= 0 OR t.productSubTypeID = productSubTypeID)
    ORDER BY t.id;
END //

-- Saves a theme of the design tools (a new one, work in progress, when id is null); gives its id (none for an unknown id).
CREATE PROCEDURE SaveTheme(IN id INT, IN name VARCHAR(255), IN clientTypeID INT, IN productSubTypeID INT, IN designerName VARCHAR(100),
    IN editorName VARCHAR(100), IN tags VARCHAR(500), IN lowresThumbnail VARCHAR(500), IN highresThumbnail VARCHAR(500))
BEGIN
    IF id IS NULL THEN
        INSERT INTO Themes (name, clientTypeID, productSubTypeID, designerName, editorName, tags, lowresThumbnail, highresThumbnail)
            VALUES (name, clientTypeID, productSubTypeID, designerName, editorName, tags, lowresThumbnail, highresThumbnail);
        SELECT LAST_INSERT_ID() AS id;
    ELSE
        UPDATE Themes t SET t.name = name, t.clientTypeID = clientTypeID, t.productSubTypeID = productSubTypeID, t.designerName = designerName,
            t.editorName = editorName, t.tags = tags, t.lowresThumbnail = lowresThumbnail, t.highresThumbnail = highresThumbnail
        WHERE t.id = id;
        SELECT t.id FROM Themes t WHERE t.id = id;
    END IF;
END //

CREATE PROCEDURE SetThemeXml(IN id INT, IN xml MEDIUMTEXT, IN path VARCHAR(255))
BEGIN
    UPDATE Themes t SET t.xml = xml, t.path = path WHERE t.id = id;
END //

-- Puts the theme into the category; gives 0 when it is there already.
CREATE PROCEDURE InsertThemeThemeCategory(IN themeId INT, IN categoryId BIGINT)
BEGIN
    INSERT IGNORE INTO ThemeThemeCategories (themeId, categoryId, sortOrder)
        SELECT themeId, categoryId, COALESCE(MAX(c.sortOrder), 0) + 1 FROM ThemeThemeCategories c WHERE c.categoryId = categoryId;
    SELECT ROW_COUNT() AS inserted;
END //

CREATE PROCEDURE UpdateThemeThemeCategory(IN themeId INT, IN categoryId BIGINT, IN sortOrder SMALLINT)
BEGIN
    INSERT INTO ThemeThemeCategories (themeId, categoryId, sortOrder) VALUES (themeId, categoryId, sortOrder)
        ON DUPLICATE KEY UPDATE ThemeThemeCategories.sortOrder = sortOrder;
END //

CREATE PROCEDURE UpdateThemeStatus(IN id INT, IN status CHAR(1))
BEGIN
    UPDATE Themes t SET t.status = status WHERE t.id = id;
    SELECT COUNT(*) AS found FROM Themes t WHERE t.id = id;
END //

-- The theme categories, named in the language, and the themes in them (published only unless allThemes) in order.
CREATE PROCEDURE GetThemeNav(IN `language` VARCHAR(10), IN allThemes BOOL)
BEGIN
    SELECT c.pk, c.parentCategory, COALESCE(loc.resourceValue, en.resourceValue, c.name, '') AS name
    FROM MDSThemeCategories c
    LEFT JOIN Resources en ON en.resourceKey = c.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = c.resourceKey AND loc.language = `language`
    ORDER BY c.pk;
    SELECT tc.categoryId, t.id, t.name, t.clientTypeID, t.productSubTypeID, t.status, t.lowresThumbnail, t.highresThumbnail, t.clientThumbnail
    FROM ThemeThemeCategories tc JOIN Themes t ON t.id = tc.themeId
    WHERE allThemes OR t.status = 'P'
    ORDER BY tc.categoryId, tc.sortOrder, t.id;
END //

CREATE PROCEDURE GetBackers()
BEGIN
    SELECT t.id, t.name, t.clientTypeID, t.clientThumbnail FROM Themes t WHERE t.isBacker AND t.status = 'P' ORDER BY t.id;
END //

CREATE PROCEDURE AddVellevanImage(IN id CHAR(32), IN imageType INT, IN name VARCHAR(255), IN thumbnail VARCHAR(500), IN lowres VARCHAR(500), IN highres VARCHAR(500))
BEGIN
    INSERT INTO VellevanImages (id, imageType, name, thumbnail, lowres, highres) VALUES (id, imageType, name, thumbnail, lowres, highres);
END //

-- A server image or design-system background (or embellishment) by its id.
CREATE PROCEDURE GetImageInfo(IN id CHAR(32))
BEGIN
    SELECT v.id, v.name, v.thumbnail, v.lowres, v.highres FROM VellevanImages v WHERE v.id = id
    UNION ALL
    SELECT r.id, r.name, r.thumbnail, r.lowres, r.highres FROM MDSResources r WHERE r.id = id AND r.assetType IN (1, 3)
    LIMIT 1;
END //

-- A design's background and embellishment (the server images it uses), for any product type.
CREATE PROCEDURE AddNewBackground(IN backgroundPK CHAR(32), IN highresFile VARCHAR(500), IN lowresFile VARCHAR(500), IN thumbnailFile VARCHAR(500), IN description VARCHAR(255))
BEGIN
    INSERT IGNORE INTO MDSResources (id, productType, assetType, name, thumbnail, lowres, highres)
        VALUES (backgroundPK, -1, 1, description, thumbnailFile, lowresFile, highresFile);
END //

CREATE PROCEDURE AddNewEmbellishment(IN guid CHAR(32), IN highresFile VARCHAR(500), IN lowresFile VARCHAR(500), IN thumbnailFile VARCHAR(500), IN description VARCHAR(255))
BEGIN
    INSERT IGNORE INTO MDSResources (id, productType, assetType, name, thumbnail, lowres, highres)
        VALUES (guid, -1, 3, description, thumbnailFile, lowresFile, highresFile);
END //

-- A design made from a project (work in progress); gives its id.
CREATE PROCEDURE AddNewDesign(IN description VARCHAR(255), IN userProjectClientID CHAR(32), IN clientTypeID INT, IN clientThumbnail VARCHAR(500),
    IN clientImage VARCHAR(500), IN themeCategory VARCHAR(50), IN fontPK VARCHAR(100), IN fontSize FLOAT, IN fontStyle VARCHAR(20), IN fontColor INT,
    IN layoutCategoryPK INT, IN bookGenieEnabled BOOL, IN isBacker BOOL)
BEGIN
    INSERT INTO Themes (name, clientTypeID, userProjectClientID, clientThumbnail, clientImage, themeCategory, fontPK, fontSize, fontStyle,
        fontColor, layoutCategoryPK, bookGenieEnabled, isBacker)
    VALUES (description, clientTypeID, userProjectClientID, clientThumbnail, clientImage, themeCategory, fontPK, fontSize, fontStyle,
        fontColor, layoutCategoryPK, bookGenieEnabled, isBacker);
    SELECT CAST(LAST_INSERT_ID() AS CHAR) AS id;
END //

CREATE PROCEDURE AddExistingBGToTheme(IN backgroundPK CHAR(32), IN themePK INT)
BEGIN
    INSERT IGNORE INTO ThemeBackgrounds (themeID, backgroundID) VALUES (themePK, backgroundPK);
END //

CREATE PROCEDURE AddPageToTheme(IN themePK INT, IN pageIndex SMALLINT, IN layoutPK VARCHAR(32), IN pageType CHAR(1), IN isRepeatable BOOL, IN backgroundPK CHAR(32))
BEGIN
    INSERT INTO ThemePages (themeID, pageType, pageIndex, layoutPK, isRepeatable, backgroundPK)
        VALUES (themePK, pageType, pageIndex, layoutPK, isRepeatable, backgroundPK);
END //

CREATE PROCEDURE AddWellToTheme(IN themePK INT, IN pageType CHAR(1), IN pageIndex SMALLINT, IN wellIndex TINYINT UNSIGNED, IN embellishmentGuid CHAR(32),
    IN borderColor INT, IN borderThickness INT)
BEGIN
    INSERT INTO ThemeWells (themeID, pageType, pageIndex, wellIndex, embellishmentGuid, borderColor, borderThickness)
        VALUES (themePK, pageType, pageIndex, wellIndex, embellishmentGuid, borderColor, borderThickness);
END //

-- A caption of a design's page; nothing when the design has no such page.
CREATE PROCEDURE AddCaptionToTheme(IN themePK INT, IN pageType CHAR(1), IN pageIndex SMALLINT, IN captionIndex TINYINT UNSIGNED, IN positionX FLOAT,
    IN positionY FLOAT, IN width FLOAT, IN height FLOAT, IN fontFamily VARCHAR(100), IN fontSize FLOAT, IN fontColor VARCHAR(20),
    IN fontAlignment VARCHAR(10), IN isBold BOOL)
BEGIN
    INSERT INTO ThemeCaptions (themeID, pageType, pageIndex, captionIndex, positionX, positionY, width, height, fontFamily, fontSize, fontColor, fontAlignment, isBold)
        SELECT themePK, pageType, pageIndex, captionIndex, positionX, positionY, width, height, fontFamily, fontSize, fontColor, fontAlignment, isBold
        FROM ThemePages p WHERE p.themeID = themePK AND p.pageType = pageType AND p.pageIndex = pageIndex;
    SELECT ROW_COUNT() AS added;
END //

-- Products, shipping catalogue, shopping cart and store pricing --------------------------------------------

-- The products and their styles, named in the language.
CREATE PROCEDURE GetProducts(IN `language` VARCHAR(10))
BEGIN
    SELECT p.productTypePK, COALESCE(loc.resourceValue, en.resourceValue, p.resourceKey) AS productName,
        s.productTypePK AS style, s.name, s.ratio, s.sku, s.basePrice, s.includedPages, s.maxPages, s.pricePerExtraPage, s.layflatPrice
    FROM Products p
    JOIN ProductSubTypes s ON s.clientTypeID = p.productTypePK
    LEFT JOIN Resources en ON en.resourceKey = p.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = p.resourceKey AND loc.language = `language`
    WHERE s.basePrice IS NOT NULL
    ORDER BY p.sortOrder, p.productTypePK, s.productTypePK;
END //

-- The shipping methods of a product (any with null) to the country and state, named in the language.
CREATE PROCEDURE GetShippingMethods(IN productType INT, IN country CHAR(2), IN state VARCHAR(10), IN `language` VARCHAR(10))
BEGIN
    SELECT m.id, COALESCE(loc.resourceValue, en.resourceValue, m.resourceKey) AS name, m.basePrice, m.pricePerItem, m.minDays, m.maxDays
    FROM ShippingMethods m
    LEFT JOIN Resources en ON en.resourceKey = m.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = m.resourceKey AND loc.language = `language`
    WHERE (m.country = '*' OR m.country = country) AND (m.state = '*' OR m.state = state)
        AND (m.productTypePK IS NULL OR m.productTypePK = productType)
    ORDER BY m.basePrice, m.id;
END //

-- The account's cart (of a type, or all), added between the dates (either may be null).
CREATE PROCEDURE GetShoppingCart(IN accountID CHAR(32), IN fromDate DATETIME, IN toDate DATETIME, IN shoppingCartTypeID TINYINT UNSIGNED)
BEGIN
    SELECT c.pk, c.userProjectClientID, c.quantity FROM ShoppingCartItems c
    WHERE c.accountID = accountID AND (shoppingCartTypeID IS NULL OR c.shoppingCartTypeID = shoppingCartTypeID)
        AND (fromDate IS NULL OR c.added >= fromDate) AND (toDate IS NULL OR c.added <= toDate)
    ORDER BY c.pk;
END //

-- Removes the account's cart item, or with allProjectItems every item of its project (in a cart of the type, or any);
-- gives the number removed.
CREATE PROCEDURE RemoveShoppingCartItem(IN accountID CHAR(32), IN pk BIGINT, IN allProjectItems BOOL, IN shoppingCartTypeID TINYINT UNSIGNED)
BEGIN
    DELETE c FROM ShoppingCartItems c
    JOIN ShoppingCartItems item ON item.pk = pk AND item.accountID = accountID
    WHERE c.accountID = accountID AND (c.pk = pk OR (allProjectItems AND c.userProjectClientID = item.userProjectClientID))
        AND (shoppingCartTypeID IS NULL OR c.shoppingCartTypeID = shoppingCartTypeID);
    SELECT ROW_COUNT() AS removed;
END //

-- The account's project with the price of its product and style.
CREATE PROCEDURE GetUserProjectStorePricing(IN accountID CHAR(32), IN projectID BIGINT)
BEGIN
    SELECT p.id, p.productTypeID, p.productSubTypeID, p.pageCount, s.sku, s.basePrice, s.includedPages, s.maxPages, s.pricePerExtraPage
    FROM UserProjects p LEFT JOIN ProductSubTypes s ON s.clientTypeID = p.productTypeID AND s.productTypePK = p.productSubTypeID
    WHERE p.id = projectID AND p.accountID = accountID;
END //

-- Addresses, payment cards, gift cards and coupons ---------------------------------------------------------

CREATE PROCEDURE GetCountries()
BEGIN
    SELECT c.iso, c.name, c.validatesStates FROM Countries c ORDER BY c.name;
END //

-- The states of a country, or nothing when the country does not validate them.
CREATE PROCEDURE GetStates(IN country CHAR(2))
BEGIN
    SELECT st.code, st.name FROM States st JOIN Countries c ON c.iso = st.countryISO
    WHERE st.countryISO = country AND c.validatesStates ORDER BY st.name;
END //

-- Saves the account's address (a new one with a null id); a default address takes the place of the account's
-- previous default of its kind. Gives the address's id, none for an unknown one.
CREATE PROCEDURE SaveAccountAddress(IN id BIGINT, IN accountID CHAR(32), IN title VARCHAR(20), IN firstName VARCHAR(100), IN lastName VARCHAR(100),
    IN address VARCHAR(255), IN address2 VARCHAR(255), IN city VARCHAR(100), IN state VARCHAR(50), IN zipCode VARCHAR(20), IN countryISOCode CHAR(2),
    IN phone VARCHAR(30), IN billing BOOL, IN shipping BOOL, IN isDefaultShipping BOOL, IN isDefaultBilling BOOL, IN isPOBox BOOL)
BEGIN
    IF id IS NULL THEN
        INSERT INTO AccountAddresses (accountID, title, firstName, lastName, address, address2, city, state, zipCode, countryISOCode, phone,
            billing, shipping, isDefaultShipping, isDefaultBilling, isPOBox)
        VALUES (accountID, title, firstName, lastName, address, address2, city, state, zipCode, countryISOCode, phone,
            billing, shipping, isDefaultShipping, isDefaultBilling, isPOBox);
        SET id = LAST_INSERT_ID();
    ELSE
        UPDATE AccountAddresses a SET a.title = title, a.firstName = firstName, a.lastName = lastName, a.address = address, a.address2 = address2,
            a.city = city, a.state = state, a.zipCode = zipCode, a.countryISOCode = countryISOCode, a.phone = phone, a.billing = billing,
            a.shipping = shipping, a.isDefaultShipping = isDefaultShipping, a.isDefaultBilling = isDefaultBilling, a.isPOBox = isPOBox
        WHERE a.id = id AND a.accountID = accountID;
    END IF;
    IF isDefaultShipping THEN
        UPDATE AccountAddresses a SET a.isDefaultShipping = 0 WHERE a.accountID = accountID AND a.id <> id;
    END IF;
    IF isDefaultBilling THEN
        UPDATE AccountAddresses a SET a.isDefaultBilling = 0 WHERE a.accountID = accountID AND a.id <> id;
    END IF;
    SELECT a.id FROM AccountAddresses a WHERE a.id = id AND a.accountID = accountID;
END //

CREATE PROCEDURE GetAccountAddresses(IN accountID CHAR(32))
BEGIN
    SELECT * FROM AccountAddresses a WHERE a.accountID = accountID ORDER BY a.id;
END //

-- Takes the shipping (mode 0) or billing (1) role off the account's address, which goes when it has neither;
-- gives the number of addresses found.
CREATE PROCEDURE RemoveAccountAddress(IN accountID CHAR(32), IN id BIGINT, IN mode INT)
BEGIN
    DECLARE found INT;
    SELECT COUNT(*) INTO found FROM AccountAddresses a WHERE a.id = id AND a.accountID = accountID;
    UPDATE AccountAddresses a SET a.shipping = IF(mode = 0, 0, a.shipping), a.isDefaultShipping = IF(mode = 0, 0, a.isDefaultShipping),
        a.billing = IF(mode = 1, 0, a.billing), a.isDefaultBilling = IF(mode = 1, 0, a.isDefaultBilling)
    WHERE a.id = id AND a.accountID = accountID;
    DELETE FROM AccountAddresses WHERE AccountAddresses.id = id AND AccountAddresses.accountID = accountID
        AND NOT AccountAddresses.shipping AND NOT AccountAddresses.billing;
    SELECT found;
END //

-- Saves the account's card (a new one with a null id; an update with no number keeps the number); a default card
-- takes the place of the previous one. Gives the card's id, none for an unknown one.
CREATE PROCEDURE SaveAccountPayment(IN id INT, IN accountID CHAR(32), IN creditCardNumber VARCHAR(255), IN creditCardLabel VARCHAR(30),
    IN expiresMonth SMALLINT, IN expiresYear SMALLINT, IN isDefault BOOL)
BEGIN
    IF id IS NULL THEN
        INSERT INTO AccountPayments (accountID, creditCardNumber, creditCardLabel, expiresMonth, expiresYear, isDefault)
            VALUES (accountID, creditCardNumber, creditCardLabel, expiresMonth, expiresYear, isDefault);
        SET id = LAST_INSERT_ID();
    ELSE
        UPDATE AccountPayments p SET p.creditCardNumber = COALESCE(creditCardNumber, p.creditCardNumber),
            p.creditCardLabel = COALESCE(creditCardLabel, p.creditCardLabel), p.expiresMonth = expiresMonth, p.expiresYear = expiresYear,
            p.isDefault = isDefault
        WHERE p.id = id AND p.accountID = accountID;
    END IF;
    IF isDefault THEN
        UPDATE AccountPayments p SET p.isDefault = 0 WHERE p.accountID = accountID AND p.id <> id;
    END IF;
    SELECT p.id FROM AccountPayments p WHERE p.id = id AND p.accountID = accountID;
END //

CREATE PROCEDURE GetAccountPayments(IN accountID CHAR(32))
BEGIN
    SELECT * FROM AccountPayments p WHERE p.accountID = accountID ORDER BY p.id;
END //

CREATE PROCEDURE RemoveAccountPayment(IN accountID CHAR(32), IN id INT)
BEGIN
    DELETE FROM AccountPayments WHERE AccountPayments.id = id AND AccountPayments.accountID = accountID;
    SELECT ROW_COUNT() AS removed;
END //

CREATE PROCEDURE GetGiftCard(IN code VARCHAR(30))
BEGIN
    SELECT g.code, g.balance FROM GiftCards g WHERE g.code = code;
END //

-- The coupon, when it is current and for the product and style.
CREATE PROCEDURE GetCoupon(IN code VARCHAR(30), IN productType INT, IN productSubType INT)
BEGIN
    SELECT c.code, c.discountPercent, c.discountAmount FROM Coupons c
    WHERE c.code = code AND (c.expires IS NULL OR c.expires >= CURRENT_DATE)
        AND (c.productTypePK IS NULL OR c.productTypePK = productType) AND (c.productSubTypePK IS NULL OR c.productSubTypePK = productSubType);
END //

-- Orders, payment and render jobs ----------------------------------------------------------------------------

CREATE PROCEDURE GetServerState()
BEGIN
    SELECT * FROM ServerState WHERE id = 1;
END //

-- A style of a product with its prices, and the product's English name.
CREATE PROCEDURE GetProductStyle(IN productType INT, IN style INT)
BEGIN
    SELECT s.name, s.sku, s.basePrice, s.includedPages, s.maxPages, s.pricePerExtraPage, s.layflatPrice,
        COALESCE(r.resourceValue, p.resourceKey) AS productName
    FROM ProductSubTypes s JOIN Products p ON p.productTypePK = s.clientTypeID
    LEFT JOIN Resources r ON r.resourceKey = p.resourceKey AND r.language = 'en'
    WHERE s.clientTypeID = productType AND s.productTypePK = style AND s.basePrice IS NOT NULL;
END //

-- The tax rate of a state and the surcharge rate of its country (none for an unknown country).
CREATE PROCEDURE GetDestination(IN country CHAR(2), IN state VARCHAR(50))
BEGIN
    SELECT c.surchargeRate, COALESCE((SELECT st.taxRate FROM States st WHERE st.countryISO = country AND st.code = state), 0) AS taxRate
    FROM Countries c WHERE c.iso = country;
END //

-- A new order; gives its number (V and its sequence).
CREATE PROCEDURE CreateOrder(IN accountID CHAR(32), IN emailAddress VARCHAR(255), IN billToFirstName VARCHAR(100), IN billToLastName VARCHAR(100),
    IN billToAddress1 VARCHAR(255), IN billToAddress2 VARCHAR(255), IN billToCity VARCHAR(100), IN billToState VARCHAR(50), IN billToZip VARCHAR(20),
    IN billToCountry CHAR(2), IN billToPhone VARCHAR(30), IN ccMaskedNumber VARCHAR(30), IN ccExpMonth INT, IN ccExpYear INT, IN paymentGateway VARCHAR(100),
    IN couponCode VARCHAR(30), IN subTotal DECIMAL(10, 2), IN shippingTotal DECIMAL(10, 2), IN taxesTotal DECIMAL(10, 2),
    IN internationalSurchargeTotal DECIMAL(10, 2), IN couponDiscount DECIMAL(10, 2), IN giftCardAmount DECIMAL(10, 2), IN picabucksAmount DECIMAL(10, 2),
    IN orderTotal DECIMAL(10, 2), IN brandID INT, IN doNotDeliver BOOL, IN doNotDispatch BOOL)
BEGIN
    DECLARE number VARCHAR(40) DEFAULT CONCAT('T', REPLACE(UUID(), '-', ''));
    INSERT INTO Orders (orderNumber, accountID, emailAddress, billToFirstName, billToLastName, billToAddress1, billToAddress2, billToCity, billToState,
        billToZip, billToCountry, billToPhone, ccMaskedNumber, ccExpMonth, ccExpYear, paymentGateway, couponCode, subTotal, shippingTotal, taxesTotal,
        internationalSurchargeTotal, couponDiscount, giftCardAmount, picabucksAmount, orderTotal, brandID, doNotDeliver, doNotDispatch)
    VALUES (LEFT(number, 20), accountID, emailAddress, billToFirstName, billToLastName, billToAddress1, billToAddress2, billToCity, billToState,
        billToZip, billToCountry, billToPhone, ccMaskedNumber, ccExpMonth, ccExpYear, paymentGateway, couponCode, subTotal, shippingTotal, taxesTotal,
        internationalSurchargeTotal, couponDiscount, giftCardAmount, picabucksAmount, orderTotal, brandID, doNotDeliver, doNotDispatch);
    SET number = CONCAT('V', LPAD(LAST_INSERT_ID(), 8, '0'));
    UPDATE Orders o SET o.orderNumber = number WHERE o.seq = LAST_INSERT_ID();
    SELECT number AS orderNumber;
END //

CREATE PROCEDURE AddOrderItem(IN orderNumber VARCHAR(20), IN line INT, IN shipToFirstName VARCHAR(100), IN shipToLastName VARCHAR(100),
    IN shipToAddress1 VARCHAR(255), IN shipToAddress2 VARCHAR(255), IN shipToCity VARCHAR(100), IN shipToState VARCHAR(50), IN shipToZip VARCHAR(20),
    IN shipToCountry CHAR(2), IN shipToPhone VARCHAR(30), IN shippingMethod VARCHAR(20), IN projectPK VARCHAR(40), IN projectAccountID CHAR(32),
    IN userProjectSharedPK BIGINT, IN projectTitle VARCHAR(255), IN productPK VARCHAR(10), IN productStylePK VARCHAR(10), IN sku VARCHAR(40),
    IN description VARCHAR(255), IN printedPageCount INT, IN quantity INT, IN layflat BOOL, IN pageID VARCHAR(40), IN basePrice DECIMAL(10, 2),
    IN itemShipping DECIMAL(10, 2), IN itemTax DECIMAL(10, 2), IN itemSurcharge DECIMAL(10, 2))
BEGIN
    INSERT INTO OrderItems (orderNumber, line, shipToFirstName, shipToLastName, shipToAddress1, shipToAddress2, shipToCity, shipToState, shipToZip,
        shipToCountry, shipToPhone, shippingMethod, projectPK, projectAccountID, userProjectSharedPK, projectTitle, productPK, productStylePK, sku,
        description, printedPageCount, quantity, layflat, pageID, basePrice, itemShipping, itemTax, itemSurcharge)
    VALUES (orderNumber, line, shipToFirstName, shipToLastName, shipToAddress1, shipToAddress2, shipToCity, shipToState, shipToZip,
        shipToCountry, shipToPhone, shippingMethod, projectPK, projectAccountID, userProjectSharedPK, projectTitle, productPK, productStylePK, sku,
        description, printedPageCount, quantity, layflat, pageID, basePrice, itemShipping, itemTax, itemSurcharge);
END //

CREATE PROCEDURE AddOrderGiftCard(IN orderNumber VARCHAR(20), IN code VARCHAR(30), IN amount DECIMAL(10, 2))
BEGIN
    INSERT INTO OrderGiftCards (orderNumber, code, amount) VALUES (orderNumber, code, amount);
END //

-- Records the gateway's answer; an approved payment (0) spends the order's gift cards. Gives the orders found.
CREATE PROCEDURE UpdateOrderPayment(IN orderNumber VARCHAR(20), IN verisignResultCode INT, IN paymentResult VARCHAR(255), IN payPalToken VARCHAR(64))
BEGIN
    UPDATE Orders o SET o.verisignResultCode = verisignResultCode, o.paymentResult = paymentResult, o.payPalToken = COALESCE(payPalToken, o.payPalToken)
    WHERE o.orderNumber = orderNumber;
    SET @found = ROW_COUNT();
    IF verisignResultCode = 0 THEN
        UPDATE GiftCards g JOIN OrderGiftCards og ON og.code = g.code AND og.orderNumber = orderNumber SET g.balance = g.balance - og.amount;
    END IF;
    SELECT @found AS found;
END //

CREATE PROCEDURE GetOrder(IN orderNumber VARCHAR(20))
BEGIN
    SELECT * FROM Orders o WHERE o.orderNumber = orderNumber;
    SELECT * FROM OrderItems i WHERE i.orderNumber = orderNumber ORDER BY i.line;
END //

CREATE PROCEDURE GetAccountPicabucks(IN accountID CHAR(32))
BEGIN
    SELECT a.picabucks FROM Accounts a WHERE a.id = accountID;
END //

-- Queues a render job of each item of the order, with the status (Q, or X for a payment still to come).
CREATE PROCEDURE QueueOrderRendererJob(IN orderNumber VARCHAR(20), IN status CHAR(1))
BEGIN
    INSERT IGNORE INTO RendererJobs (orderNumber, orderLine, status) SELECT i.orderNumber, i.line, status FROM OrderItems i WHERE i.orderNumber = orderNumber;
END //

-- The render job with its item and order.
CREATE PROCEDURE GetRendererJob(IN pk INT)
BEGIN
    SELECT j.pk, j.orderNumber, j.orderLine, j.status, j.server, i.projectPK, i.projectAccountID, i.userProjectSharedPK, i.sku, i.quantity,
        i.printedPageCount, i.description
    FROM RendererJobs j JOIN OrderItems i ON i.orderNumber = j.orderNumber AND i.line = j.orderLine WHERE j.pk = pk;
END //

-- Claims the render job (with pk -1 the oldest queued one of a project in the XML version, any with 0) for the server;
-- gives its pk, none when there is none.
CREATE PROCEDURE ClaimRendererJob(IN server VARCHAR(100), IN projectXMLVersion INT, IN pk INT)
BEGIN
    DECLARE claimed INT DEFAULT NULL;
    SELECT j.pk INTO claimed FROM RendererJobs j
    JOIN OrderItems i ON i.orderNumber = j.orderNumber AND i.line = j.orderLine
    LEFT JOIN UserProjects p ON p.accountID = i.projectAccountID AND p.clientID = REPLACE(i.projectPK, '-', '')
    WHERE (pk > 0 AND j.pk = pk) OR (pk <= 0 AND j.status = 'Q' AND (projectXMLVersion = 0 OR p.projectXMLVersion = projectXMLVersion))
    ORDER BY j.pk LIMIT 1;
    IF claimed IS NOT NULL THEN
        UPDATE RendererJobs j SET j.status = 'R', j.server = server, j.updated = CURRENT_TIMESTAMP WHERE j.pk = claimed;
        SELECT claimed AS pk;
    END IF;
END //

-- The render jobs of an account's project (by its client id), or of an order's line.
CREATE PROCEDURE FindRendererJob(IN userID CHAR(32), IN clientID VARCHAR(40), IN orderNumber VARCHAR(20), IN orderLine INT)
BEGIN
    SELECT j.pk FROM RendererJobs j JOIN OrderItems i ON i.orderNumber = j.orderNumber AND i.line = j.orderLine
    WHERE (orderNumber IS NULL OR (j.orderNumber = orderNumber AND j.orderLine = orderLine))
        AND (clientID IS NULL OR (REPLACE(i.projectPK, '-', '') = REPLACE(clientID, '-', '') AND i.projectAccountID = userID))
    ORDER BY j.pk DESC LIMIT 1;
END //

CREATE PROCEDURE UpdateRendererJobStatus(IN pk INT, IN status CHAR(1), IN message VARCHAR(500), IN managerOverride VARCHAR(10))
BEGIN
    UPDATE RendererJobs j SET j.status = status, j.message = message, j.managerOverride = managerOverride, j.updated = CURRENT_TIMESTAMP WHERE j.pk = pk;
    SELECT ROW_COUNT() AS updated;
END //

CREATE PROCEDURE QueueUserEmail(IN accountID CHAR(32), IN fromAddress VARCHAR(255), IN toAddresses VARCHAR(1000), IN bccAddresses VARCHAR(1000),
    IN subject VARCHAR(255), IN bodyText MEDIUMTEXT, IN htmlBody BOOL, IN emailType VARCHAR(20), IN created DATETIME)
BEGIN
    INSERT INTO UserEmails (accountID, fromAddress, toAddresses, bccAddresses, subject, bodyText, htmlBody, emailType, created)
        VALUES (accountID, fromAddress, toAddresses, bccAddresses, subject, bodyText, htmlBody, emailType, created);
END //

DELIMITER ;
