-- Tables the library reads and writes; plain types that SQL Server and SQLite both take.

CREATE TABLE KSCustomerEx (
    KSCustomer_ID VARCHAR(50) NOT NULL PRIMARY KEY,
    AppKey VARCHAR(200) NULL,
    AppSecret VARCHAR(200) NULL,
    SellerNo NVARCHAR(200) NULL,
    SessionKey VARCHAR(500) NULL,
    SessionKeyOverdue DATETIME NULL
);

CREATE TABLE KS2_Options (
    KSCustomer_ID VARCHAR(50) NULL,
    [Key] VARCHAR(100) NOT NULL,
    [Data] NVARCHAR(1000) NULL
);

CREATE TABLE KS2_RetailOrder (
    RetailOrderID VARCHAR(50) NOT NULL PRIMARY KEY,
    EOrderID VARCHAR(500) NULL,
    OldEOrderID VARCHAR(500) NULL,
    SplitRetailOrderID VARCHAR(50) NULL,
    KSCustomer_ID VARCHAR(50) NULL,
    PlatformID INT NULL,
    OrderType INT NULL,
    OrderStatusID INT NULL,
    IsSplit BIT NULL,
    IsManual BIT NULL,
    IsManualUpdateReceiverInfo BIT NULL,
    IsOMSEncryption BIT NULL,
    oaid VARCHAR(500) NULL,
    Warehouse_No VARCHAR(50) NULL,
    RetailOrderDate DATETIME NULL,
    PayTime DATETIME NULL,
    PaymentAmount DECIMAL(18, 2) NULL,
    SellerRemark NVARCHAR(500) NULL,
    BuyerRemark NVARCHAR(500) NULL,
    ReceiverState NVARCHAR(50) NULL,
    ReceiverCity NVARCHAR(50) NULL,
    ReceiverDistrict NVARCHAR(50) NULL,
    ReceiverName NVARCHAR(200) NULL,
    ReceiverMobile NVARCHAR(200) NULL,
    ReceiverPhone NVARCHAR(200) NULL,
    ReceiverAddress NVARCHAR(500) NULL,
    ReceiverNameEncrypt NVARCHAR(1000) NULL,
    ReceiverMobileEncrypt NVARCHAR(1000) NULL,
    ReceiverPhoneEncrypt NVARCHAR(1000) NULL,
    ReceiverAddressEncrypt NVARCHAR(2000) NULL,
    ReceiverNameStringIndex NVARCHAR(1000) NULL,
    ReceiverMobileStringIndex NVARCHAR(1000) NULL,
    ReceiverPhoneStringIndex NVARCHAR(1000) NULL,
    ReceiverAddressStringIndex NVARCHAR(2000) NULL,
    BuyerNo NVARCHAR(200) NULL,
    BuyerAlipayNo NVARCHAR(200) NULL,
    BuyerEmail NVARCHAR(200) NULL,
    BuyerNoEncrypt NVARCHAR(1000) NULL,
    BuyerAlipayNoEncrypt NVARCHAR(1000) NULL,
    BuyerEmailEncrypt NVARCHAR(1000) NULL
);

CREATE TABLE KS2_RetailOrderGoods (
    RetailOrderID VARCHAR(50) NOT NULL,
    BarCode VARCHAR(100) NULL,
    Quantity INT NULL,
    DiscountPrice DECIMAL(18, 2) NULL
);

CREATE TABLE KS2_OrderSecretInfo (
    RetailOrderID VARCHAR(50) NOT NULL,
    EOrderID VARCHAR(500) NULL,
    PlatformID SMALLINT NULL,
    Scene VARCHAR(20) NULL,
    Secret_no VARCHAR(50) NULL,
    Secret_no_days INT NULL,
    Secret_no_expire_time DATETIME NULL,
    Privacy_protection BIT NULL
);

CREATE TABLE KS2_SendOrderIndex (
    RetailOrderID VARCHAR(50) NOT NULL,
    ReceiverName NVARCHAR(1000) NULL,
    ReceiverPhone NVARCHAR(1000) NULL,
    ReceiverMobile NVARCHAR(1000) NULL,
    ReceiverAddress NVARCHAR(2000) NULL
);
