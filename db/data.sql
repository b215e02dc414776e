-- The reference data the jobs need. Loaded after db/schema.sql.
USE LandaLin;

INSERT INTO HolidayGroups (holidayGroupPK, description) VALUES
    ('US', 'United States'),
    ('CA', 'Canada'),
    ('GB', 'United Kingdom');

INSERT INTO Holidays (holidayGroupPK, resourceKey, isCalculated, month, day, duration) VALUES
    ('US', 'NewYearsDay', 0, 1, 1, 1),
    ('US', 'IndependenceDay', 0, 7, 4, 1),
    ('US', 'Thanksgiving', 1, NULL, NULL, NULL),
    ('US', 'ChristmasDay', 0, 12, 25, 1),
    ('CA', 'NewYearsDay', 0, 1, 1, 1),
    ('CA', 'CanadaDay', 0, 7, 1, 1),
    ('CA', 'GoodFriday', 1, NULL, NULL, NULL),
    ('CA', 'ChristmasDay', 0, 12, 25, 1),
    ('GB', 'NewYearsDay', 0, 1, 1, 1),
    ('GB', 'EasterMonday', 1, NULL, NULL, NULL),
    ('GB', 'ChristmasDay', 0, 12, 25, 1),
    ('GB', 'BoxingDay', 0, 12, 26, 1);

INSERT INTO Resources (resourceKey, language, resourceValue) VALUES
    ('NewYearsDay', 'en', 'New Year''s Day'),
    ('IndependenceDay', 'en', 'Independence Day'),
    ('Thanksgiving', 'en', 'Thanksgiving'),
    ('ChristmasDay', 'en', 'Christmas Day'),
    ('CanadaDay', 'en', 'Canada Day'),
    ('GoodFriday', 'en', 'Good Friday'),
    ('EasterMonday', 'en', 'Easter Monday'),
    ('BoxingDay', 'en', 'Boxing Day'),
    ('NewYearsDay', 'fr', 'Jour de l''An'),
    ('CanadaDay', 'fr', 'Fête du Canada'),
    ('GoodFriday', 'fr', 'Vendredi saint'),
    ('ChristmasDay', 'fr', 'Noël');

-- The object store's buckets (kept under var/s3 by the S3 stand-in, whatever the keys).
INSERT INTO S3Buckets (id, name, prefix, organization, flags, imageTypes, accessKeyID, accessSecretKey) VALUES
    (1, 'vellevan-user-images', 'images', 'YB', 0, '0,1,2,3,4,5,6', 'local-access-key', 'local-secret-key'),
    (2, 'vellevan-page-thumbnails', 'thumbnails', 'YB', 1, '', 'local-access-key', 'local-secret-key');

-- The product sub types (styles) of books (client type 101) and cards (102), with their pages' aspect ratio.
INSERT INTO Products (productTypePK, resourceKey, sortOrder) VALUES (101, 'ProductBook', 1), (102, 'ProductCard', 2);

INSERT INTO ProductSubTypes (productTypePK, clientTypeID, name, ratio, sku, basePrice, includedPages, maxPages, pricePerExtraPage, layflatPrice) VALUES
    (1, 101, 'Square book 8x8', 1.0000, 'BK88', 29.99, 20, 100, 0.99, 10.00),
    (2, 101, 'Landscape book 11x8.5', 1.2941, 'BK118', 39.99, 20, 100, 1.49, 12.00),
    (1, 102, 'Folded card 5x7', 0.7143, 'CD57', 2.99, 2, 2, 0, NULL);

-- Shipping: everywhere by mail, faster in the United States, and a courier to California.
INSERT INTO ShippingMethods (id, resourceKey, productTypePK, country, state, basePrice, pricePerItem, minDays, maxDays) VALUES
    (1, 'ShippingStandard', NULL, '*', '*', 4.99, 0.05, 7, 14),
    (2, 'ShippingExpress', NULL, 'US', '*', 12.99, 0.10, 2, 3),
    (3, 'ShippingCourier', NULL, 'US', 'CA', 19.99, 0, 1, 1),
    (4, 'ShippingBookPriority', 101, 'US', '*', 8.99, 1.00, 3, 5);

INSERT INTO Resources (resourceKey, language, resourceValue) VALUES
    ('ProductBook', 'en', 'Photo book'),
    ('ProductBook', 'fr', 'Livre photo'),
    ('ProductCard', 'en', 'Greeting card'),
    ('ShippingStandard', 'en', 'Standard mail'),
    ('ShippingStandard', 'fr', 'Courrier standard'),
    ('ShippingExpress', 'en', 'Express'),
    ('ShippingCourier', 'en', 'Same-day courier'),
    ('ShippingBookPriority', 'en', 'Book priority');

-- Countries (the United States and Canada validate their states), gift cards and coupons.
INSERT INTO Countries (iso, name, validatesStates, surchargeRate) VALUES
    ('US', 'United States', 1, 0),
    ('CA', 'Canada', 1, 0.05),
    ('GB', 'United Kingdom', 0, 0.10);

INSERT INTO States (countryISO, code, name, taxRate) VALUES
    ('US', 'CA', 'California', 0.0725),
    ('US', 'NY', 'New York', 0.04),
    ('US', 'WA', 'Washington', 0.065),
    ('CA', 'ON', 'Ontario', 0.13),
    ('CA', 'QC', 'Quebec', 0.14975);

INSERT INTO GiftCards (code, balance) VALUES ('GIFT-0001', 25.00), ('GIFT-0002', 100.00);

INSERT INTO Coupons (code, discountPercent, discountAmount, productTypePK, productSubTypePK, expires) VALUES
    ('BOOK20', 20, 0, 101, NULL, NULL),
    ('FIVEOFF', 0, 5.00, NULL, NULL, NULL),
    ('OLD10', 10, 0, NULL, NULL, '2020-01-01');

-- Layout categories and a page layout with two wells and a caption.
INSERT INTO LayoutCategories (id, parentID, clientTypeID, resourceKey) VALUES
    (1, NULL, 101, 'LayoutCategoryOnePhoto'),
    (2, NULL, 101, 'LayoutCategoryCollage'),
    (3, NULL, 102, 'LayoutCategoryCards');

INSERT INTO Resources (resourceKey, language, resourceValue) VALUES
    ('LayoutCategoryOnePhoto', 'en', 'One photo'),
    ('LayoutCategoryOnePhoto', 'fr', 'Une photo'),
    ('LayoutCategoryCollage', 'en', 'Collage'),
    ('LayoutCategoryCards', 'en', 'Cards'),
    ('SectionPeople', 'en', 'People'),
    ('SectionPeople', 'fr', 'Personnes'),
    ('SectionEvents', 'en', 'Events');

INSERT INTO Layouts (id, clientTypeID, applyTo, author) VALUES
    ('a1000000000000000000000000000001', 101, 'P', '00000000000000000000000000000000');

INSERT INTO LayoutWells (layoutPK, pageIndex, shadow, whiteBorder, layoutX, layoutY, layoutRotation, layoutWidth, layoutHeight, maskShape) VALUES
    ('a1000000000000000000000000000001', 1, 0, 1, 0.05, 0.05, 0, 0.9, 0.6, NULL),
    ('a1000000000000000000000000000001', 2, 1, 0, 0.05, 0.7, 0, 0.4, 0.25, 'circle');

INSERT INTO LayoutCaptions (layoutPK, captionIndex, captionLocationX, captionLocationY, captionWidth, captionHeight, captionJustification,
    fontPK, fontSize, fontStyle, fontColor) VALUES
    ('a1000000000000000000000000000001', 0, 0.5, 0.7, 0.45, 0.1, 'Center', 'Arial', 14, 'Regular', '0');

INSERT INTO LayoutCategoryLayouts (layoutCategoryPK, layoutPK) VALUES (1, 'a1000000000000000000000000000001');

INSERT INTO Sections (id, resourceKey, sortOrder) VALUES (1, 'SectionPeople', 1), (2, 'SectionEvents', 2);

INSERT INTO Corners (id, name, image) VALUES
    (1, 'Rounded', 'http://127.0.0.1:8080/s3/vellevan-mds/corners/rounded.png'),
    (2, 'Ornate', 'http://127.0.0.1:8080/s3/vellevan-mds/corners/ornate.png');

-- Themes, one of them with a background.
INSERT INTO Themes (id, name, clientTypeID, status, authorID) VALUES
    (1, 'Classic', 101, 'P', 'designer1'),
    (2, 'Modern', 101, 'R', 'designer1'),
    (3, 'Draft', 102, 'W', 'designer2');

INSERT INTO MDSResources (id, productType, assetType, name, thumbnail, lowres, highres) VALUES
    ('b1000000000000000000000000000001', 1, 1, 'Linen',
     'http://127.0.0.1:8080/s3/vellevan-mds/resources/b1000000000000000000000000000001/thumbnail.jpg',
     'http://127.0.0.1:8080/s3/vellevan-mds/resources/b1000000000000000000000000000001/lowres.jpg',
     'http://127.0.0.1:8080/s3/vellevan-mds/resources/b1000000000000000000000000000001/highres.jpg');

INSERT INTO ThemeBackgrounds (themeID, backgroundID, sortOrder) VALUES (1, 'b1000000000000000000000000000001', 1);

-- Theme categories (Seasons has Winter under it), with the published theme in two of them.
INSERT INTO MDSThemeCategories (pk, parentCategory, resourceKey) VALUES
    (1, NULL, 'ThemeCategorySeasons'),
    (2, 1, 'ThemeCategoryWinter'),
    (3, NULL, 'ThemeCategoryWeddings');

INSERT INTO Resources (resourceKey, language, resourceValue) VALUES
    ('ThemeCategorySeasons', 'en', 'Seasons'),
    ('ThemeCategorySeasons', 'fr', 'Saisons'),
    ('ThemeCategoryWinter', 'en', 'Winter'),
    ('ThemeCategoryWeddings', 'en', 'Weddings');

INSERT INTO ThemeThemeCategories (themeId, categoryId, sortOrder) VALUES (1, 2, 1), (1, 3, 1);

-- Payments are processed, through the gateway stand-in (stubs/Services).
INSERT INTO ServerState (id, processPayments, processPaypalPayments, merchantLogin, merchantPassword) VALUES (1, 1, 1, 'vellevan', 'local-merchant-password');
