-- Stand-in for the shopfront database (recent.mdb, a Jet file on Windows): the tables and columns the hub
-- reads or writes, in SQLite DDL for the OleDb stand-in (stubs/OleDb). Make one with
--   sqlite3 recent.mdb < stubs/rm/schema.sql
-- Declared types are the stand-in's names for Jet's types, which its reader returns as Jet does:
-- INTEGER Long (Int32), SMALLINT Integer (Int16), BYTE Byte, DOUBLE Double, CURRENCY Currency (Decimal),
-- DATETIME Date/Time (local time as 'yyyy-MM-dd HH:mm:ss'), YESNO Yes/No (-1/0, read as Boolean),
-- VARCHAR(n) Text and LONGTEXT Memo (both compared ignoring case, as Jet does).
-- Ids the hub numbers itself (MAX+1) are plain keys; Customer, CustomerAddress and Stocktake ids are
-- autonumbers. A database password: CREATE TABLE DatabasePassword(password VARCHAR(20)) with one row.

CREATE TABLE Stock (
  stock_id INTEGER PRIMARY KEY, Barcode VARCHAR(20) COLLATE NOCASE, description VARCHAR(40) COLLATE NOCASE,
  dept_id INTEGER, supplier_id INTEGER, custom1 VARCHAR(40) COLLATE NOCASE, custom2 VARCHAR(40) COLLATE NOCASE,
  cat1 VARCHAR(40) COLLATE NOCASE, cat2 VARCHAR(40) COLLATE NOCASE, cost CURRENCY, sell CURRENCY,
  inactive YESNO, allow_fractions YESNO, allow_renaming YESNO, track_serial YESNO, static_quantity YESNO,
  weighted YESNO, package YESNO, longdesc LONGTEXT COLLATE NOCASE, goods_tax VARCHAR(3) COLLATE NOCASE,
  sales_tax VARCHAR(3) COLLATE NOCASE, quantity DOUBLE, layby_qty DOUBLE, salesorder_qty DOUBLE,
  date_created DATETIME, order_threshold DOUBLE, order_quantity DOUBLE, date_modified DATETIME, freight DOUBLE,
  tare_weight DOUBLE, unitof_measure VARCHAR(10) COLLATE NOCASE, picture_file_name VARCHAR(255) COLLATE NOCASE,
  sales_prompt VARCHAR(255) COLLATE NOCASE, tax_components SMALLINT, Bonus CURRENCY);
CREATE TABLE Departments (dept_id INTEGER PRIMARY KEY, dept_name VARCHAR(40) COLLATE NOCASE);
CREATE TABLE Supplier (supplier_id INTEGER PRIMARY KEY, supplier VARCHAR(40) COLLATE NOCASE);
CREATE TABLE CategorisedStock (stock_id INTEGER, catvalue_id INTEGER, category_level SMALLINT);
CREATE TABLE CategoryValues (catvalue_id INTEGER PRIMARY KEY, description VARCHAR(40) COLLATE NOCASE);
CREATE TABLE Package (package_id INTEGER, stock_id INTEGER, quantity DOUBLE, sell_inc CURRENCY);
CREATE TABLE TaxCodes (
  tax_id INTEGER PRIMARY KEY, code VARCHAR(3) COLLATE NOCASE, description VARCHAR(40) COLLATE NOCASE,
  percentage DOUBLE, tax_type SMALLINT, export VARCHAR(20) COLLATE NOCASE, sales_ac VARCHAR(20) COLLATE NOCASE,
  goods_ac VARCHAR(20) COLLATE NOCASE, date_modified DATETIME);

CREATE TABLE Pricing_Stock (
  stock_id INTEGER PRIMARY KEY, DefaultRule SMALLINT, RuleA SMALLINT, RuleB SMALLINT, RuleC SMALLINT, RuleD SMALLINT,
  DefaultValue DOUBLE, ValueA DOUBLE, ValueB DOUBLE, ValueC DOUBLE, ValueD DOUBLE, date_modified DATETIME);
CREATE TABLE Pricing_Categories (
  Dept_Name VARCHAR(40) COLLATE NOCASE, Cat1 VARCHAR(40) COLLATE NOCASE, Cat2 VARCHAR(40) COLLATE NOCASE,
  Cat3 VARCHAR(40) COLLATE NOCASE, DefaultRule SMALLINT, RuleA SMALLINT, RuleB SMALLINT, RuleC SMALLINT,
  RuleD SMALLINT, DefaultValue DOUBLE, ValueA DOUBLE, ValueB DOUBLE, ValueC DOUBLE, ValueD DOUBLE, date_modified DATETIME);
CREATE TABLE Pricing_Global (
  DefaultRule SMALLINT, RuleA SMALLINT, RuleB SMALLINT, RuleC SMALLINT, RuleD SMALLINT,
  DefaultValue DOUBLE, ValueA DOUBLE, ValueB DOUBLE, ValueC DOUBLE, ValueD DOUBLE, date_modified DATETIME);
CREATE TABLE Promotions (
  promotion_id INTEGER PRIMARY KEY, name VARCHAR(50) COLLATE NOCASE, start_date DATETIME, end_date DATETIME,
  pricing_type SMALLINT, pricing_value DOUBLE, status YESNO, date_modified DATETIME);
CREATE TABLE Promotion_Items (items_id INTEGER PRIMARY KEY, promotion_id INTEGER, stock_id INTEGER, status YESNO, date_modified DATETIME);
CREATE TABLE Promotion_Activity (
  Activity_Id INTEGER PRIMARY KEY, Promotions_Items_Id INTEGER, Stock_Id INTEGER, Type VARCHAR(2) COLLATE NOCASE,
  Type_Id INTEGER, TypeLine_Id INTEGER, Activity_Date DATETIME, Movement DOUBLE, Sell_Inc CURRENCY,
  Sell_Inc_Gp CURRENCY, Rrp CURRENCY, Rrp_Gp CURRENCY, Price_Type SMALLINT);

CREATE TABLE SerialAudit (serialaudit_id INTEGER PRIMARY KEY, number VARCHAR(50) COLLATE NOCASE, warranty_date DATETIME, date_created DATETIME);
CREATE TABLE SerialAuditTrail (
  trail_id INTEGER PRIMARY KEY, stock_id INTEGER, serialaudit_id INTEGER, original_id INTEGER, type VARCHAR(2) COLLATE NOCASE,
  type_id INTEGER, type_line_id INTEGER, trail_date DATETIME, movement SMALLINT);
CREATE TABLE Stocktake (
  stocktake_id INTEGER PRIMARY KEY AUTOINCREMENT, stocktake_date DATETIME, stock_id INTEGER, quantity DOUBLE, date_modified DATETIME);

CREATE TABLE Audit (
  audit_id INTEGER PRIMARY KEY, Drawer VARCHAR(8) COLLATE NOCASE, audit_date DATETIME, source_id INTEGER,
  tran_type VARCHAR(2) COLLATE NOCASE, stock_id INTEGER, movement DOUBLE, Exported YESNO);
CREATE TABLE Goods (goods_id INTEGER PRIMARY KEY, goods_date DATETIME);
CREATE TABLE GoodsLine (goods_id INTEGER, stock_id INTEGER, quantity DOUBLE);
CREATE TABLE Returns (returns_id INTEGER PRIMARY KEY, returns_date DATETIME);
CREATE TABLE ReturnsLine (returns_id INTEGER, stock_id INTEGER, quantity DOUBLE);
CREATE TABLE Orders (order_id INTEGER PRIMARY KEY, order_date DATETIME);
CREATE TABLE OrdersLine (order_id INTEGER, stock_id INTEGER, quantity DOUBLE, status SMALLINT);
CREATE TABLE SpecialOrder (
  special_id INTEGER PRIMARY KEY, customer_id INTEGER, stock_id INTEGER, quantity DOUBLE, order_date DATETIME, status SMALLINT);

CREATE TABLE Docket (
  Docket_Id INTEGER PRIMARY KEY, Docket_Date DATETIME, Staff_Id INTEGER, Customer_Id INTEGER,
  "Transaction" VARCHAR(2) COLLATE NOCASE, Custom VARCHAR(20) COLLATE NOCASE, Payment_Id INTEGER, Original_Id INTEGER,
  Origin INTEGER, Drawer VARCHAR(1) COLLATE NOCASE, Comments VARCHAR(255) COLLATE NOCASE, Subtotal CURRENCY,
  Discount CURRENCY, Rounding CURRENCY, Total_Ex CURRENCY, Total_Inc CURRENCY, Gp CURRENCY, Commission CURRENCY,
  Bonus CURRENCY, Archive YESNO, Terminal_Id INTEGER, Receipt_Id INTEGER);
CREATE TABLE DocketLine (
  Line_Id INTEGER PRIMARY KEY, Docket_Id INTEGER, Stock_Id INTEGER, Cost_Ex CURRENCY, Cost_Inc CURRENCY,
  Sales_Tax VARCHAR(3) COLLATE NOCASE, Sell_Ex CURRENCY, Sell_Inc CURRENCY, Rrp CURRENCY, Print_Ex CURRENCY,
  Print_Inc CURRENCY, Quantity DOUBLE, Customer_Id INTEGER, Package_Id INTEGER, Gp CURRENCY, UnitOf_Measure BYTE);
CREATE TABLE DocketAddress (
  Line_Id INTEGER PRIMARY KEY, Docket_Id INTEGER, Customer_Id INTEGER, Addr1 VARCHAR(40) COLLATE NOCASE,
  Addr2 VARCHAR(40) COLLATE NOCASE, Addr3 VARCHAR(40) COLLATE NOCASE, Suburb VARCHAR(40) COLLATE NOCASE,
  State VARCHAR(30) COLLATE NOCASE, Postcode VARCHAR(10) COLLATE NOCASE, Country VARCHAR(20) COLLATE NOCASE,
  Phone VARCHAR(20) COLLATE NOCASE, Delivery_Date VARCHAR(15) COLLATE NOCASE, Attention VARCHAR(40) COLLATE NOCASE,
  CompanyName VARCHAR(40) COLLATE NOCASE, Comment VARCHAR(40) COLLATE NOCASE);
CREATE TABLE DocketDesc (Line_Id INTEGER, Description VARCHAR(40) COLLATE NOCASE);
CREATE TABLE DocketPackages (
  Line_Id INTEGER PRIMARY KEY, Min_Line INTEGER, Max_Line INTEGER, Docket_Id INTEGER, Customer_Id INTEGER,
  Package_Id INTEGER, Sales_Tax VARCHAR(3) COLLATE NOCASE, Cost_Ex CURRENCY, Cost_Inc CURRENCY, Sell_Ex CURRENCY,
  Sell_Inc CURRENCY, Rrp CURRENCY, Print_Ex CURRENCY, Print_Inc CURRENCY, Quantity DOUBLE, Gp CURRENCY);
CREATE TABLE Payments (
  Payment_Id INTEGER PRIMARY KEY, Docket_Id INTEGER, Docket_Date DATETIME, PaymentType VARCHAR(15) COLLATE NOCASE,
  Amount CURRENCY, Drawer VARCHAR(15) COLLATE NOCASE, Eft_Method BYTE);

CREATE TABLE SalesOrder (
  SalesOrder_Id INTEGER PRIMARY KEY, SalesOrder_Date DATETIME, Expiry_Date DATETIME, Staff_Id INTEGER,
  Customer_Id INTEGER, "Transaction" VARCHAR(2) COLLATE NOCASE, Original_Id INTEGER, Custom VARCHAR(20) COLLATE NOCASE,
  Comments VARCHAR(255) COLLATE NOCASE, Subtotal CURRENCY, Discount CURRENCY, Rounding CURRENCY, Total_Ex CURRENCY,
  Total_Inc CURRENCY, Status SMALLINT, Exported YESNO);
CREATE TABLE SalesOrderLine (
  Line_Id INTEGER PRIMARY KEY, SalesOrder_Id INTEGER, Stock_Id INTEGER, Cost_Ex CURRENCY, Cost_Inc CURRENCY,
  Sales_Tax VARCHAR(3) COLLATE NOCASE, Sell_Ex CURRENCY, Sell_Inc CURRENCY, Rrp CURRENCY, Print_Ex CURRENCY,
  Print_Inc CURRENCY, Quantity DOUBLE, ParentLine_Id INTEGER, Package YESNO, Status SMALLINT, OrderLine_Id INTEGER,
  UnitOf_Measure BYTE);
CREATE TABLE SalesOrderAddress (
  Line_Id INTEGER PRIMARY KEY, SalesOrder_Id INTEGER, Addr1 VARCHAR(40) COLLATE NOCASE, Addr2 VARCHAR(40) COLLATE NOCASE,
  Addr3 VARCHAR(40) COLLATE NOCASE, Suburb VARCHAR(40) COLLATE NOCASE, State VARCHAR(30) COLLATE NOCASE,
  Postcode VARCHAR(10) COLLATE NOCASE, Country VARCHAR(20) COLLATE NOCASE, Phone VARCHAR(20) COLLATE NOCASE,
  Delivery_Date VARCHAR(15) COLLATE NOCASE, Attention VARCHAR(40) COLLATE NOCASE, CompanyName VARCHAR(40) COLLATE NOCASE,
  Comment VARCHAR(40) COLLATE NOCASE);
CREATE TABLE SalesOrderDesc (Line_Id INTEGER, Description VARCHAR(40) COLLATE NOCASE);

CREATE TABLE Layby (
  Layby_Id INTEGER PRIMARY KEY, Layby_Date DATETIME, Expiry_Date DATETIME, Staff_Id INTEGER, Customer_Id INTEGER,
  "Transaction" VARCHAR(2) COLLATE NOCASE, Original_Id INTEGER, Custom VARCHAR(20) COLLATE NOCASE,
  Comments VARCHAR(255) COLLATE NOCASE, Closed YESNO, Subtotal CURRENCY, Discount CURRENCY, Rounding CURRENCY,
  Total_Ex CURRENCY, Total_Inc CURRENCY);
CREATE TABLE LaybyLine (
  Line_Id INTEGER PRIMARY KEY, Layby_Id INTEGER, Stock_Id INTEGER, Cost_Ex CURRENCY, Cost_Inc CURRENCY,
  Sales_Tax VARCHAR(3) COLLATE NOCASE, Sell_Ex CURRENCY, Sell_Inc CURRENCY, Rrp CURRENCY, Print_Ex CURRENCY,
  Print_Inc CURRENCY, Quantity DOUBLE, Customer_Id INTEGER, Package_Id INTEGER, UnitOf_Measure BYTE);
CREATE TABLE LaybyAddress (
  Line_Id INTEGER PRIMARY KEY, Layby_Id INTEGER, Addr1 VARCHAR(40) COLLATE NOCASE, Addr2 VARCHAR(40) COLLATE NOCASE,
  Addr3 VARCHAR(40) COLLATE NOCASE, Suburb VARCHAR(40) COLLATE NOCASE, State VARCHAR(30) COLLATE NOCASE,
  Postcode VARCHAR(10) COLLATE NOCASE, Country VARCHAR(20) COLLATE NOCASE, Phone VARCHAR(20) COLLATE NOCASE,
  Delivery_Date VARCHAR(15) COLLATE NOCASE, Attention VARCHAR(40) COLLATE NOCASE, CompanyName VARCHAR(40) COLLATE NOCASE,
  Comment VARCHAR(40) COLLATE NOCASE);
CREATE TABLE LaybyDesc (Line_Id INTEGER, Description VARCHAR(40) COLLATE NOCASE);
CREATE TABLE LaybyPackages (
  Line_Id INTEGER PRIMARY KEY, Min_Line INTEGER, Max_Line INTEGER, Layby_Id INTEGER, Customer_Id INTEGER,
  Package_Id INTEGER, Sales_Tax VARCHAR(3) COLLATE NOCASE, Cost_Ex CURRENCY, Cost_Inc CURRENCY, Sell_Ex CURRENCY,
  Sell_Inc CURRENCY, Rrp CURRENCY, Print_Ex CURRENCY, Print_Inc CURRENCY, Quantity DOUBLE);
CREATE TABLE AuditEmailTransactions (
  Audit_Email_Id INTEGER PRIMARY KEY, Audit_Date DATETIME, Transaction_Type VARCHAR(255) COLLATE NOCASE,
  Transaction_Id INTEGER, Contact_Id INTEGER, Status SMALLINT, Subject VARCHAR(250) COLLATE NOCASE,
  Message LONGTEXT COLLATE NOCASE, Date_Created DATETIME);

CREATE TABLE GlobalSysInfo (syskey VARCHAR(50) COLLATE NOCASE, sysval VARCHAR(255) COLLATE NOCASE);
CREATE TABLE SysInfo (syskey VARCHAR(50) COLLATE NOCASE, sysval VARCHAR(255) COLLATE NOCASE);
CREATE TABLE System (sysfield VARCHAR(50) COLLATE NOCASE, sysvalue VARCHAR(255) COLLATE NOCASE);

CREATE TABLE Customer (
  customer_id INTEGER PRIMARY KEY AUTOINCREMENT, barcode VARCHAR(20) COLLATE NOCASE, surname VARCHAR(40) COLLATE NOCASE,
  given_names VARCHAR(40) COLLATE NOCASE, grade INTEGER, company VARCHAR(40) COLLATE NOCASE,
  position VARCHAR(40) COLLATE NOCASE, salutation VARCHAR(40) COLLATE NOCASE, status YESNO, abn VARCHAR(20) COLLATE NOCASE,
  addr1 VARCHAR(40) COLLATE NOCASE, addr2 VARCHAR(40) COLLATE NOCASE, addr3 VARCHAR(40) COLLATE NOCASE,
  suburb VARCHAR(40) COLLATE NOCASE, state VARCHAR(30) COLLATE NOCASE, postcode VARCHAR(10) COLLATE NOCASE,
  country VARCHAR(20) COLLATE NOCASE, phone VARCHAR(20) COLLATE NOCASE, fax VARCHAR(20) COLLATE NOCASE,
  mobile VARCHAR(20) COLLATE NOCASE, email VARCHAR(100) COLLATE NOCASE, account YESNO, opened_id INTEGER,
  owner_id INTEGER, fromEOM YESNO, days INTEGER, "limit" DOUBLE, overseas YESNO, default_delivery_address INTEGER,
  document_delivery_type INTEGER, notes LONGTEXT COLLATE NOCASE, comments LONGTEXT COLLATE NOCASE,
  custom1 VARCHAR(40) COLLATE NOCASE, custom2 VARCHAR(40) COLLATE NOCASE, inactive YESNO, external YESNO,
  is_barcode_printed YESNO, group_email_exclusion_id INTEGER, date_created DATETIME, date_modified DATETIME);
CREATE TABLE CustomerAddress (
  address_id INTEGER PRIMARY KEY AUTOINCREMENT, customer_id INTEGER, address_number INTEGER,
  addr1 VARCHAR(40) COLLATE NOCASE, addr2 VARCHAR(40) COLLATE NOCASE, addr3 VARCHAR(40) COLLATE NOCASE,
  suburb VARCHAR(40) COLLATE NOCASE, state VARCHAR(30) COLLATE NOCASE, postcode VARCHAR(10) COLLATE NOCASE,
  country VARCHAR(20) COLLATE NOCASE, phone VARCHAR(20) COLLATE NOCASE, fax VARCHAR(20) COLLATE NOCASE,
  mobile VARCHAR(20) COLLATE NOCASE, email VARCHAR(100) COLLATE NOCASE);

CREATE TABLE Groups (
  group_id INTEGER PRIMARY KEY, name VARCHAR(50) COLLATE NOCASE, abbreviation VARCHAR(50) COLLATE NOCASE,
  description VARCHAR(255) COLLATE NOCASE, permissions LONGTEXT COLLATE NOCASE, date_modified DATETIME);
CREATE TABLE Staff (
  staff_id INTEGER PRIMARY KEY, barcode VARCHAR(20) COLLATE NOCASE, given_names VARCHAR(40) COLLATE NOCASE,
  surname VARCHAR(40) COLLATE NOCASE, docket_name VARCHAR(40) COLLATE NOCASE, security_name VARCHAR(40) COLLATE NOCASE,
  Commission CURRENCY);
CREATE TABLE StaffGroups (staff_id INTEGER, group_id INTEGER);
CREATE TABLE StaffPasswords (staff_id INTEGER PRIMARY KEY, password VARCHAR(50));
