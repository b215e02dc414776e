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
