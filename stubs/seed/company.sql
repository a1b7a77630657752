-- Stand-in seed of the DI API stand-in: the sample company "Muster Handels GmbH" (SQL Server dialect, run through the stand-in's adapter).
-- Fiscal years 2023 and 2024 (calendar years); SKR03 accounts; OADP.AttachPath is set beside the database file when it is created.
BEGIN TRANSACTION;

CREATE TABLE dbo.[OADM] ([CompnyName] nvarchar(100), [CompnyAddr] nvarchar(254), [Country] nvarchar(3), [TaxIdNum] nvarchar(32),
  [MainCurncy] nvarchar(3), [SysCurrncy] nvarchar(3), [SumDec] int, [PriceDec] int, [JeUnGroup] nvarchar(1));
INSERT INTO dbo.[OADM] VALUES (N'Muster Handels GmbH', N'Hauptstraße 1, 80331 München', 'DE', 'DE123456789', 'EUR', 'EUR', 2, 2, 'S');

CREATE TABLE dbo.[OADP] ([AttachPath] nvarchar(254));
INSERT INTO dbo.[OADP] VALUES (N'Attachments\');

-- G/L accounts: DatevAcct/DatevFirst/DatevAutoA of the add-on, U_BD_* of the old add-on.
-- 4930 has only the old number (the migration fills it), 4980 only a non-numeric old one (no DATEV number).
-- 1360 Geldtransit is booked by no entry: the DATEV interim account of the runs.
CREATE TABLE dbo.[OACT] ([AcctCode] nvarchar(15) NOT NULL PRIMARY KEY, [AcctName] nvarchar(100), [FormatCode] nvarchar(210),
  [ActType] nvarchar(1), [GroupMask] int, [Postable] nvarchar(1), [LocManTran] nvarchar(1), [Finanse] nvarchar(1),
  [DatevAcct] int, [DatevFirst] nvarchar(1), [DatevAutoA] nvarchar(1), [U_BD_Datev] nvarchar(20), [U_BD_Erst] nvarchar(1), [U_BD_IsAut] nvarchar(1));
INSERT INTO dbo.[OACT] VALUES
 ('1000', N'Kasse', '1000', 'N', 1, 'Y', 'N', 'Y', 1000, 'N', 'N', '1000', 'N', 'N'),
 ('1200', N'Bank', '1200', 'N', 1, 'Y', 'N', 'Y', 1200, 'Y', 'N', '1200', 'Y', 'N'),
 ('1360', N'Geldtransit', '1360', 'N', 1, 'Y', 'N', 'N', 1360, 'Y', 'N', '1360', 'Y', 'N'),
 ('1400', N'Forderungen aus Lieferungen und Leistungen', '1400', 'N', 1, 'Y', 'Y', 'N', 1400, 'Y', 'N', '1400', 'Y', 'N'),
 ('1576', N'Abziehbare Vorsteuer 19 %', '1576', 'N', 1, 'Y', 'N', 'N', 1576, 'Y', 'N', '1576', 'Y', 'N'),
 ('1577', N'Abziehbare Vorsteuer nach § 13b UStG 19 %', '1577', 'N', 1, 'Y', 'N', 'N', 1577, 'Y', 'N', '1577', 'Y', 'N'),
 ('1590', N'WE/RE-Verrechnungskonto (Interimskonto)', '1590', 'N', 1, 'Y', 'N', 'N', 1590, 'Y', 'N', '1590', 'Y', 'N'),
 ('1600', N'Verbindlichkeiten aus Lieferungen und Leistungen', '1600', 'N', 2, 'Y', 'Y', 'N', 1600, 'Y', 'N', '1600', 'Y', 'N'),
 ('1771', N'Umsatzsteuer 7 %', '1771', 'N', 2, 'Y', 'N', 'N', 1771, 'Y', 'N', '1771', 'Y', 'N'),
 ('1776', N'Umsatzsteuer 19 %', '1776', 'N', 2, 'Y', 'N', 'N', 1776, 'Y', 'N', '1776', 'Y', 'N'),
 ('1787', N'Umsatzsteuer nach § 13b UStG 19 %', '1787', 'N', 2, 'Y', 'N', 'N', 1787, 'Y', 'N', '1787', 'Y', 'N'),
 ('3120', N'Bauleistungen § 13b UStG 19 %', '3120', 'E', 5, 'Y', 'N', 'N', 3120, 'Y', 'N', '3120', 'Y', 'N'),
 ('3400', N'Wareneingang 19 % Vorsteuer', '3400', 'E', 5, 'Y', 'N', 'N', 3400, 'Y', 'Y', '3400', 'Y', 'Y'),
 ('4930', N'Bürobedarf', '4930', 'E', 5, 'Y', 'N', 'N', NULL, NULL, NULL, '4930', 'Y', 'N'),
 ('4980', N'Betriebsbedarf', '4980', 'E', 5, 'Y', 'N', 'N', NULL, NULL, NULL, '4980A', 'Y', 'N'),
 ('8300', N'Erlöse 7 % USt', '8300', 'I', 4, 'Y', 'N', 'N', 8300, 'Y', 'Y', '8300', 'Y', 'Y'),
 ('8400', N'Erlöse 19 % USt', '8400', 'I', 4, 'Y', 'N', 'N', 8400, 'Y', 'Y', '8400', 'Y', 'Y');

-- Business partners: C10001 has only the old number (the migration fills it), C10002 has none.
CREATE TABLE dbo.[OCRD] ([CardCode] nvarchar(15) NOT NULL PRIMARY KEY, [CardName] nvarchar(100), [CardType] nvarchar(1),
  [Address] nvarchar(100), [ZipCode] nvarchar(20), [City] nvarchar(100), [Country] nvarchar(3), [LicTradNum] nvarchar(32),
  [Phone1] nvarchar(20), [E_Mail] nvarchar(100), [DebPayAcct] nvarchar(15), [Currency] nvarchar(3),
  [DatevAcct] int, [DatevFirst] nvarchar(1), [U_BD_Datev] nvarchar(20), [U_BD_Erst] nvarchar(1));
INSERT INTO dbo.[OCRD] VALUES
 ('C10000', N'Becker Bau GmbH', 'C', N'Lindenallee 12', '10115', N'Berlin', 'DE', 'DE811111111', '030 1234567', 'info@becker-bau.example', '1400', 'EUR', 10000, 'Y', '10000', 'Y'),
 ('C10001', N'Müller Einzelhandel e.K.', 'C', N'Marktplatz 3', '20095', N'Hamburg', 'DE', NULL, '040 7654321', 'mueller@handel.example', '1400', 'EUR', NULL, NULL, '10001', 'Y'),
 ('C10002', N'Laufkundschaft Barverkauf', 'C', NULL, NULL, NULL, 'DE', NULL, NULL, NULL, '1400', 'EUR', NULL, NULL, NULL, NULL),
 ('S70000', N'Bürobedarf Weber GmbH', 'S', N'Industriestraße 7', '50667', N'Köln', 'DE', 'DE822222222', '0221 998877', 'rechnung@weber.example', '1600', 'EUR', 70000, 'N', '70000', 'N'),
 ('S70001', N'Hoch- und Tiefbau Nord GmbH', 'S', N'Hafenweg 21', '28195', N'Bremen', 'DE', 'DE833333333', '0421 445566', 'buchhaltung@htn.example', '1600', 'EUR', 70001, 'Y', '70001', 'Y');

-- User fields of the old add-on (OldDatevInstalled counts these five).
CREATE TABLE dbo.[CUFD] ([TableID] nvarchar(20) NOT NULL, [FieldID] int NOT NULL, [AliasID] nvarchar(50), [Descr] nvarchar(80),
  [TypeID] nvarchar(1), [EditType] nvarchar(1), [EditSize] int, [Dflt] nvarchar(254), [NotNull] nvarchar(1), PRIMARY KEY ([TableID], [FieldID]));
INSERT INTO dbo.[CUFD] VALUES
 ('OCRD', 0, 'BD_Datev', N'DATEV Kontonummer', 'A', '', 20, NULL, 'N'),
 ('OCRD', 1, 'BD_Erst', N'DATEV Erstübertragung', 'A', '', 1, 'Y', 'N'),
 ('OACT', 0, 'BD_Datev', N'DATEV Kontonummer', 'A', '', 20, NULL, 'N'),
 ('OACT', 1, 'BD_Erst', N'DATEV Erstübertragung', 'A', '', 1, 'Y', 'N'),
 ('OACT', 2, 'BD_IsAut', N'DATEV Automatikkonto', 'A', '', 1, 'N', 'N');

-- Tax codes: DatevCode is the DATEV tax key (BU-Schlüssel), DatevSachv the Sachverhalt L+L.
CREATE TABLE dbo.[OVTG] ([Code] nvarchar(8) NOT NULL PRIMARY KEY, [Name] nvarchar(30), [Category] nvarchar(1), [Rate] numeric(19,6),
  [EffecDate] datetime, [Account] nvarchar(15), [AcqsTax] nvarchar(15), [Inactive] nvarchar(1), [DatevCode] int, [DatevSachv] nvarchar(10));
INSERT INTO dbo.[OVTG] VALUES
 ('U19', N'Umsatzsteuer 19 %', 'O', 19, '20070101', '1776', NULL, 'N', 3, NULL),
 ('U7', N'Umsatzsteuer 7 %', 'O', 7, '20070101', '1771', NULL, 'N', 2, NULL),
 ('V19', N'Vorsteuer 19 %', 'I', 19, '20070101', '1576', NULL, 'N', 9, NULL),
 ('RC19', N'§ 13b Bauleistungen 19 %', 'I', 19, '20070101', '1577', '1787', 'N', 94, '4'),
 ('X0', N'Steuerfrei', 'O', 0, '20070101', NULL, NULL, 'N', NULL, NULL);

CREATE TABLE dbo.[OACP] ([PeriodCat] nvarchar(10) NOT NULL PRIMARY KEY, [FinancYear] datetime, [F_RefDate] datetime, [T_RefDate] datetime,
  [F_TaxDate] datetime, [T_TaxDate] datetime, [F_DueDate] datetime, [T_DueDate] datetime);
INSERT INTO dbo.[OACP] VALUES
 ('2023', '20230101', '20230101', '20231231', '20230101', '20231231', '20230101', '20231231'),
 ('2024', '20240101', '20240101', '20241231', '20240101', '20241231', '20240101', '20241231');

CREATE TABLE dbo.[OFPR] ([AbsEntry] int NOT NULL PRIMARY KEY, [Code] nvarchar(20), [Name] nvarchar(20), [Category] nvarchar(10),
  [F_RefDate] datetime, [T_RefDate] datetime, [F_TaxDate] datetime, [T_TaxDate] datetime, [PeriodStat] nvarchar(1));
INSERT INTO dbo.[OFPR] VALUES
 (1, '2023-01', '2023-01', '2023', '20230101', '20230131', '20230101', '20230131', 'N'),
 (2, '2023-02', '2023-02', '2023', '20230201', '20230228', '20230201', '20230228', 'N'),
 (3, '2023-03', '2023-03', '2023', '20230301', '20230331', '20230301', '20230331', 'N'),
 (4, '2023-04', '2023-04', '2023', '20230401', '20230430', '20230401', '20230430', 'N'),
 (5, '2023-05', '2023-05', '2023', '20230501', '20230531', '20230501', '20230531', 'N'),
 (6, '2023-06', '2023-06', '2023', '20230601', '20230630', '20230601', '20230630', 'N'),
 (7, '2023-07', '2023-07', '2023', '20230701', '20230731', '20230701', '20230731', 'N'),
 (8, '2023-08', '2023-08', '2023', '20230801', '20230831', '20230801', '20230831', 'N'),
 (9, '2023-09', '2023-09', '2023', '20230901', '20230930', '20230901', '20230930', 'N'),
 (10, '2023-10', '2023-10', '2023', '20231001', '20231031', '20231001', '20231031', 'N'),
 (11, '2023-11', '2023-11', '2023', '20231101', '20231130', '20231101', '20231130', 'N'),
 (12, '2023-12', '2023-12', '2023', '20231201', '20231231', '20231201', '20231231', 'N'),
 (13, '2024-01', '2024-01', '2024', '20240101', '20240131', '20240101', '20240131', 'N'),
 (14, '2024-02', '2024-02', '2024', '20240201', '20240229', '20240201', '20240229', 'N'),
 (15, '2024-03', '2024-03', '2024', '20240301', '20240331', '20240301', '20240331', 'N'),
 (16, '2024-04', '2024-04', '2024', '20240401', '20240430', '20240401', '20240430', 'N'),
 (17, '2024-05', '2024-05', '2024', '20240501', '20240531', '20240501', '20240531', 'N'),
 (18, '2024-06', '2024-06', '2024', '20240601', '20240630', '20240601', '20240630', 'N'),
 (19, '2024-07', '2024-07', '2024', '20240701', '20240731', '20240701', '20240731', 'N'),
 (20, '2024-08', '2024-08', '2024', '20240801', '20240831', '20240801', '20240831', 'N'),
 (21, '2024-09', '2024-09', '2024', '20240901', '20240930', '20240901', '20240930', 'N'),
 (22, '2024-10', '2024-10', '2024', '20241001', '20241031', '20241001', '20241031', 'N'),
 (23, '2024-11', '2024-11', '2024', '20241101', '20241130', '20241101', '20241130', 'N'),
 (24, '2024-12', '2024-12', '2024', '20241201', '20241231', '20241201', '20241231', 'N');

-- Number series of the DATEV run object.
CREATE TABLE dbo.[ONNM] ([ObjectCode] nvarchar(20) NOT NULL PRIMARY KEY, [AutoKey] int, [DfltSeries] int);
INSERT INTO dbo.[ONNM] VALUES ('SAPDATEVRUN', 1, 1);
CREATE TABLE dbo.[NNM1] ([Series] int NOT NULL PRIMARY KEY, [ObjectCode] nvarchar(20), [SeriesName] nvarchar(8), [InitialNum] int,
  [NextNumber] int, [LastNum] int, [Locked] nvarchar(1), [Indicator] nvarchar(10), [Remark] nvarchar(100));
INSERT INTO dbo.[NNM1] VALUES (1, 'SAPDATEVRUN', 'Primary', 1, 1, NULL, 'N', 'Default', NULL);

-- Journal entries: 13 A/R invoice, 14 A/R credit memo, 18 A/P invoice, 20 goods receipt, 24 incoming and 46 outgoing payment, 30 manual.
-- CreatedBy is the source document's DocEntry, BaseRef/Ref1 its DocNum, Ref2 the partner's reference.
-- Entry 13 is a tax-free A/P invoice (tax code X0, no DATEV key): its export comes with a warning.
CREATE TABLE dbo.[OJDT] ([TransId] int NOT NULL PRIMARY KEY, [Number] int, [TransType] nvarchar(20), [BaseRef] nvarchar(11), [CreatedBy] int,
  [Ref1] nvarchar(100), [Ref2] nvarchar(100), [Memo] nvarchar(50), [RefDate] datetime, [TaxDate] datetime, [DueDate] datetime,
  [LocTotal] numeric(19,6), [StornoToTr] int);
INSERT INTO dbo.[OJDT] VALUES
 (1, 1, '13', '1', 1, '1', 'B-4711', N'Ausgangsrechnungen - C10000', '20230315', '20230315', '20230414', 1190, NULL),
 (2, 2, '24', '1', 1, '1', NULL, N'Eingangszahlung - C10000', '20230410', '20230410', '20230410', 1190, NULL),
 (3, 3, '18', '1', 1, '1', 'RE-2023-117', N'Eingangsrechnungen - S70000', '20230505', '20230428', '20230604', 297.5, NULL),
 (4, 4, '46', '1', 1, '1', NULL, N'Ausgangszahlung - S70000', '20230520', '20230520', '20230520', 297.5, NULL),
 (5, 5, '13', '2', 2, '2', NULL, N'Ausgangsrechnungen - C10002', '20230620', '20230620', '20230720', 345, NULL),
 (6, 6, '30', '6', 6, NULL, NULL, N'Betriebsbedarf bar', '20240131', '20231229', '20240131', 59.5, NULL),
 (7, 7, '20', '1', 1, '1', NULL, N'Wareneingang Bestellung - S70000', '20240210', '20240210', '20240210', 400, NULL),
 (8, 8, '13', '3', 3, '3', 'Bestellung 2024-07', N'Ausgangsrechnungen - C10001', '20240212', '20240212', '20240313', 595, NULL),
 (9, 9, '18', '2', 2, '2', 'RE-2024-031', N'Eingangsrechnungen - S70000', '20240220', '20240215', '20240321', 499.8, NULL),
 (10, 10, '14', '1', 1, '1', NULL, N'Ausgangsgutschriften - C10001', '20240226', '20240226', '20240226', 119, NULL),
 (11, 11, '24', '2', 2, '2', NULL, N'Eingangszahlung - C10001', '20240301', '20240301', '20240301', 476, NULL),
 (12, 12, '18', '3', 3, '3', 'BV-2024-12', N'Eingangsrechnungen - S70001', '20240308', '20240308', '20240407', 2380, NULL),
 (13, 13, '18', '4', 4, '4', 'BV-2024-15', N'Eingangsrechnungen - S70001', '20240328', '20240328', '20240427', 500, NULL);

-- Lines: DocArr 1/DocLine n tie a line to row n of its source document (TAX1.SrcArrType/SrcLineNum), NULL on partner and tax lines;
-- InterimTyp 1 marks the interim line; SourceLine and OcrCode2..5 stay NULL.
CREATE TABLE dbo.[JDT1] ([TransId] int NOT NULL, [Line_ID] int NOT NULL, [Account] nvarchar(15), [ShortName] nvarchar(15), [ContraAct] nvarchar(15),
  [Debit] numeric(19,6), [Credit] numeric(19,6), [VatGroup] nvarchar(8), [VatLine] nvarchar(1), [BaseSum] numeric(19,6), [LineMemo] nvarchar(50),
  [ProfitCode] nvarchar(8), [OcrCode2] nvarchar(8), [OcrCode3] nvarchar(8), [OcrCode4] nvarchar(8), [OcrCode5] nvarchar(8), [Project] nvarchar(20),
  [SourceLine] smallint, [DocArr] int, [DocLine] int, [InterimTyp] int, [RefDate] datetime, [TaxDate] datetime, [DueDate] datetime,
  [TransType] nvarchar(20), [BaseRef] nvarchar(11), [Ref1] nvarchar(100), [Ref2] nvarchar(100), PRIMARY KEY ([TransId], [Line_ID]));
INSERT INTO dbo.[JDT1] ([TransId], [Line_ID], [Account], [ShortName], [ContraAct], [Debit], [Credit], [VatGroup], [VatLine], [BaseSum], [LineMemo], [ProfitCode], [Project], [DocArr], [DocLine], [InterimTyp]) VALUES
 (1, 0, '1400', 'C10000', '8400', 1190, 0, NULL, 'N', 0, N'Rechnung 1', NULL, NULL, NULL, NULL, 0),
 (1, 1, '8400', NULL, 'C10000', 0, 1000, 'U19', 'N', 0, N'Montageleistungen', 'VERTRIEB', NULL, 1, 0, 0),
 (1, 2, '1776', NULL, 'C10000', 0, 190, 'U19', 'Y', 1000, N'Umsatzsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (2, 0, '1200', NULL, 'C10000', 1190, 0, NULL, 'N', 0, N'Zahlung Rechnung 1', NULL, NULL, NULL, NULL, 0),
 (2, 1, '1400', 'C10000', '1200', 0, 1190, NULL, 'N', 0, N'Zahlung Rechnung 1', NULL, NULL, NULL, NULL, 0),
 (3, 0, '4930', NULL, 'S70000', 250, 0, 'V19', 'N', 0, N'Druckerpapier und Toner', 'VERWALT', NULL, 1, 0, 0),
 (3, 1, '1576', NULL, 'S70000', 47.5, 0, 'V19', 'Y', 250, N'Vorsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (3, 2, '1600', 'S70000', '4930', 0, 297.5, NULL, 'N', 0, N'RE-2023-117', NULL, NULL, NULL, NULL, 0),
 (4, 0, '1600', 'S70000', '1200', 297.5, 0, NULL, 'N', 0, N'Zahlung RE-2023-117', NULL, NULL, NULL, NULL, 0),
 (4, 1, '1200', NULL, 'S70000', 0, 297.5, NULL, 'N', 0, N'Zahlung RE-2023-117', NULL, NULL, NULL, NULL, 0),
 (5, 0, '1400', 'C10002', '8400', 345, 0, NULL, 'N', 0, N'Rechnung 2', NULL, NULL, NULL, NULL, 0),
 (5, 1, '8400', NULL, 'C10002', 0, 200, 'U19', 'N', 0, N'Werkzeug', 'VERTRIEB', NULL, 1, 0, 0),
 (5, 2, '8300', NULL, 'C10002', 0, 100, 'U7', 'N', 0, N'Fachbücher', 'VERTRIEB', NULL, 1, 1, 0),
 (5, 3, '1776', NULL, 'C10002', 0, 38, 'U19', 'Y', 200, N'Umsatzsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (5, 4, '1771', NULL, 'C10002', 0, 7, 'U7', 'Y', 100, N'Umsatzsteuer 7 %', NULL, NULL, NULL, NULL, 0),
 (6, 0, '4980', NULL, '1000', 50, 0, 'V19', 'N', 0, N'Reinigungsmittel', 'VERWALT', NULL, 1, 0, 0),
 (6, 1, '1576', NULL, '1000', 9.5, 0, 'V19', 'Y', 50, N'Vorsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (6, 2, '1000', NULL, '4980', 0, 59.5, NULL, 'N', 0, N'Reinigungsmittel', NULL, NULL, NULL, NULL, 0),
 (7, 0, '3400', NULL, '1590', 400, 0, NULL, 'N', 0, N'Waren lt. Lieferschein 881', NULL, NULL, NULL, NULL, 0),
 (7, 1, '1590', NULL, '3400', 0, 400, NULL, 'N', 0, N'WE/RE-Verrechnung', NULL, NULL, NULL, NULL, 0),
 (8, 0, '1400', 'C10001', '8400', 595, 0, NULL, 'N', 0, N'Rechnung 3', NULL, NULL, NULL, NULL, 0),
 (8, 1, '8400', NULL, 'C10001', 0, 500, 'U19', 'N', 0, N'Büroeinrichtung', 'VERTRIEB', NULL, 1, 0, 0),
 (8, 2, '1776', NULL, 'C10001', 0, 95, 'U19', 'Y', 500, N'Umsatzsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (9, 0, '1590', NULL, 'S70000', 400, 0, 'V19', 'N', 0, N'WE/RE-Verrechnung', NULL, NULL, 1, 0, 1),
 (9, 1, '3400', NULL, 'S70000', 20, 0, 'V19', 'N', 0, N'Preisdifferenz', NULL, NULL, 1, 0, 0),
 (9, 2, '1576', NULL, 'S70000', 79.8, 0, 'V19', 'Y', 420, N'Vorsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (9, 3, '1600', 'S70000', '1590', 0, 499.8, NULL, 'N', 0, N'RE-2024-031', NULL, NULL, NULL, NULL, 0),
 (10, 0, '8400', NULL, 'C10001', 100, 0, 'U19', 'N', 0, N'Rücknahme Büroeinrichtung', 'VERTRIEB', NULL, 1, 0, 0),
 (10, 1, '1776', NULL, 'C10001', 19, 0, 'U19', 'Y', 100, N'Umsatzsteuer 19 %', NULL, NULL, NULL, NULL, 0),
 (10, 2, '1400', 'C10001', '8400', 0, 119, NULL, 'N', 0, N'Gutschrift 1', NULL, NULL, NULL, NULL, 0),
 (11, 0, '1200', NULL, 'C10001', 476, 0, NULL, 'N', 0, N'Zahlung Rechnung 3 / Gutschrift 1', NULL, NULL, NULL, NULL, 0),
 (11, 1, '1400', 'C10001', '1200', 0, 476, NULL, 'N', 0, N'Zahlung Rechnung 3 / Gutschrift 1', NULL, NULL, NULL, NULL, 0),
 (12, 0, '3120', NULL, 'S70001', 2000, 0, 'RC19', 'N', 0, N'Rohbauarbeiten Lagerhalle', NULL, 'BAU24', 1, 0, 0),
 (12, 1, '1577', NULL, 'S70001', 380, 0, 'RC19', 'Y', 2000, N'Vorsteuer § 13b', NULL, 'BAU24', NULL, NULL, 0),
 (12, 2, '1787', NULL, 'S70001', 0, 380, 'RC19', 'Y', 2000, N'Umsatzsteuer § 13b', NULL, 'BAU24', NULL, NULL, 0),
 (12, 3, '1600', 'S70001', '3120', 0, 2000, NULL, 'N', 0, N'BV-2024-12', NULL, 'BAU24', NULL, NULL, 0),
 (13, 0, '3120', NULL, 'S70001', 500, 0, 'X0', 'N', 0, N'Gerüstbau (steuerfrei)', NULL, 'BAU24', 1, 0, 0),
 (13, 1, '1600', 'S70001', '3120', 0, 500, NULL, 'N', 0, N'BV-2024-15', NULL, 'BAU24', NULL, NULL, 0);
UPDATE dbo.[JDT1] SET [ShortName] = isnull([ShortName], [Account]),
  [RefDate] = (SELECT H.[RefDate] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]),
  [TaxDate] = (SELECT H.[TaxDate] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]),
  [DueDate] = (SELECT H.[DueDate] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]),
  [TransType] = (SELECT H.[TransType] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]),
  [BaseRef] = (SELECT H.[BaseRef] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]),
  [Ref1] = (SELECT H.[Ref1] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]),
  [Ref2] = (SELECT H.[Ref2] FROM dbo.[OJDT] H WHERE H.[TransId] = JDT1.[TransId]);

-- Tax documents: one per source document with tax; JrnlEntry is its journal entry, BaseAcct the account of the tax base.
CREATE TABLE dbo.[OTAX] ([AbsEntry] int NOT NULL PRIMARY KEY, [SrcObjType] int, [SrcObjAbs] int, [JrnlEntry] int, [DocDate] datetime);
INSERT INTO dbo.[OTAX] VALUES (1, 13, 1, 1, '20230315'), (2, 18, 1, 3, '20230505'), (3, 13, 2, 5, '20230620'), (4, 30, 6, 6, '20240131'),
 (5, 13, 3, 8, '20240212'), (6, 18, 2, 9, '20240220'), (7, 14, 1, 10, '20240226'), (8, 18, 3, 12, '20240308'), (9, 18, 4, 13, '20240328');
CREATE TABLE dbo.[TAX1] ([AbsEntry] int NOT NULL, [LineSeq] int NOT NULL, [SrcLineNum] int, [SrcArrType] int, [TaxCode] nvarchar(8), [TaxRate] numeric(19,6),
  [BaseSum] numeric(19,6), [TaxSum] numeric(19,6), [CrditDebit] nvarchar(1), [TaxAcct] nvarchar(15), [BaseAcct] nvarchar(15), PRIMARY KEY ([AbsEntry], [LineSeq]));
INSERT INTO dbo.[TAX1] VALUES
 (1, 0, 0, 1, 'U19', 19, 1000, 190, 'C', '1776', '8400'),
 (2, 0, 0, 1, 'V19', 19, 250, 47.5, 'D', '1576', '4930'),
 (3, 0, 0, 1, 'U19', 19, 200, 38, 'C', '1776', '8400'),
 (3, 1, 1, 1, 'U7', 7, 100, 7, 'C', '1771', '8300'),
 (4, 0, 0, 1, 'V19', 19, 50, 9.5, 'D', '1576', '4980'),
 (5, 0, 0, 1, 'U19', 19, 500, 95, 'C', '1776', '8400'),
 (6, 0, 0, 1, 'V19', 19, 420, 79.8, 'D', '1576', '1590'),
 (7, 0, 0, 1, 'U19', 19, 100, 19, 'D', '1776', '8400'),
 (8, 0, 0, 1, 'RC19', 19, 2000, 380, 'D', '1577', '3120'),
 (9, 0, 0, 1, 'X0', 0, 500, 0, 'D', NULL, '3120');

-- Marketing documents (header only): A/R invoices, A/R credit memos, A/P invoices, A/P credit memos.
CREATE TABLE dbo.[OINV] ([DocEntry] int NOT NULL PRIMARY KEY, [DocNum] int, [ObjType] nvarchar(20), [CardCode] nvarchar(15), [CardName] nvarchar(100),
  [DocDate] datetime, [TaxDate] datetime, [DocDueDate] datetime, [DocTotal] numeric(19,6), [VatSum] numeric(19,6), [NumAtCard] nvarchar(100),
  [TransId] int, [Canceled] nvarchar(1));
CREATE TABLE dbo.[ORIN] ([DocEntry] int NOT NULL PRIMARY KEY, [DocNum] int, [ObjType] nvarchar(20), [CardCode] nvarchar(15), [CardName] nvarchar(100),
  [DocDate] datetime, [TaxDate] datetime, [DocDueDate] datetime, [DocTotal] numeric(19,6), [VatSum] numeric(19,6), [NumAtCard] nvarchar(100),
  [TransId] int, [Canceled] nvarchar(1));
CREATE TABLE dbo.[OPCH] ([DocEntry] int NOT NULL PRIMARY KEY, [DocNum] int, [ObjType] nvarchar(20), [CardCode] nvarchar(15), [CardName] nvarchar(100),
  [DocDate] datetime, [TaxDate] datetime, [DocDueDate] datetime, [DocTotal] numeric(19,6), [VatSum] numeric(19,6), [NumAtCard] nvarchar(100),
  [TransId] int, [Canceled] nvarchar(1));
CREATE TABLE dbo.[ORPC] ([DocEntry] int NOT NULL PRIMARY KEY, [DocNum] int, [ObjType] nvarchar(20), [CardCode] nvarchar(15), [CardName] nvarchar(100),
  [DocDate] datetime, [TaxDate] datetime, [DocDueDate] datetime, [DocTotal] numeric(19,6), [VatSum] numeric(19,6), [NumAtCard] nvarchar(100),
  [TransId] int, [Canceled] nvarchar(1));
INSERT INTO dbo.[OINV] VALUES
 (1, 1, '13', 'C10000', N'Becker Bau GmbH', '20230315', '20230315', '20230414', 1190, 190, 'B-4711', 1, 'N'),
 (2, 2, '13', 'C10002', N'Laufkundschaft Barverkauf', '20230620', '20230620', '20230720', 345, 45, NULL, 5, 'N'),
 (3, 3, '13', 'C10001', N'Müller Einzelhandel e.K.', '20240212', '20240212', '20240313', 595, 95, 'Bestellung 2024-07', 8, 'N');
INSERT INTO dbo.[ORIN] VALUES (1, 1, '14', 'C10001', N'Müller Einzelhandel e.K.', '20240226', '20240226', '20240226', 119, 19, NULL, 10, 'N');
INSERT INTO dbo.[OPCH] VALUES
 (1, 1, '18', 'S70000', N'Bürobedarf Weber GmbH', '20230505', '20230428', '20230604', 297.5, 47.5, 'RE-2023-117', 3, 'N'),
 (2, 2, '18', 'S70000', N'Bürobedarf Weber GmbH', '20240220', '20240215', '20240321', 499.8, 79.8, 'RE-2024-031', 9, 'N'),
 (3, 3, '18', 'S70001', N'Hoch- und Tiefbau Nord GmbH', '20240308', '20240308', '20240407', 2000, 0, 'BV-2024-12', 12, 'N'),
 (4, 4, '18', 'S70001', N'Hoch- und Tiefbau Nord GmbH', '20240328', '20240328', '20240427', 500, 0, 'BV-2024-15', 13, 'N');

-- Payments and the documents they pay (RCT2/VPM2.DocNum is the payment's DocEntry, DocEntry/InvType the paid document).
CREATE TABLE dbo.[ORCT] ([DocEntry] int NOT NULL PRIMARY KEY, [DocNum] int, [DocType] nvarchar(1), [CardCode] nvarchar(15), [CardName] nvarchar(100),
  [DocDate] datetime, [TaxDate] datetime, [DocTotal] numeric(19,6), [TrsfrAcct] nvarchar(15), [TrsfrSum] numeric(19,6), [TransId] int, [Canceled] nvarchar(1));
CREATE TABLE dbo.[OVPM] ([DocEntry] int NOT NULL PRIMARY KEY, [DocNum] int, [DocType] nvarchar(1), [CardCode] nvarchar(15), [CardName] nvarchar(100),
  [DocDate] datetime, [TaxDate] datetime, [DocTotal] numeric(19,6), [TrsfrAcct] nvarchar(15), [TrsfrSum] numeric(19,6), [TransId] int, [Canceled] nvarchar(1));
CREATE TABLE dbo.[RCT2] ([DocNum] int NOT NULL, [InvoiceId] int NOT NULL, [DocEntry] int, [InvType] nvarchar(20), [SumApplied] numeric(19,6), PRIMARY KEY ([DocNum], [InvoiceId]));
CREATE TABLE dbo.[VPM2] ([DocNum] int NOT NULL, [InvoiceId] int NOT NULL, [DocEntry] int, [InvType] nvarchar(20), [SumApplied] numeric(19,6), PRIMARY KEY ([DocNum], [InvoiceId]));
INSERT INTO dbo.[ORCT] VALUES
 (1, 1, 'C', 'C10000', N'Becker Bau GmbH', '20230410', '20230410', 1190, '1200', 1190, 2, 'N'),
 (2, 2, 'C', 'C10001', N'Müller Einzelhandel e.K.', '20240301', '20240301', 476, '1200', 476, 11, 'N');
INSERT INTO dbo.[RCT2] VALUES (1, 0, 1, '13', 1190), (2, 0, 3, '13', 595), (2, 1, 1, '14', -119);
INSERT INTO dbo.[OVPM] VALUES (1, 1, 'S', 'S70000', N'Bürobedarf Weber GmbH', '20230520', '20230520', 297.5, '1200', 297.5, 4, 'N');
INSERT INTO dbo.[VPM2] VALUES (1, 0, 1, '18', 297.5);

COMMIT;
