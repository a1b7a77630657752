SELECT T0."TransId", T0."Line_ID", T0."ShortName", T0."Debit", T0."Credit",
  CASE WHEN T0."Credit" <> 0 THEN 'C' ELSE 'D' END AS "DebCred",
  IFNULL(T0."VatLine", 'N') AS "VatLine", IFNULL(T0."LineMemo", '') AS "LineMemo",
  IFNULL(T0."{0}", '') AS "ProfitCode", IFNULL(T0."Project", '') AS "Project",
  IFNULL(T0."SourceLine", -1) AS "SourceLine", IFNULL(T0."DocArr", -1) AS "DocArr", IFNULL(T0."DocLine", -1) AS "DocLine",
  IFNULL(T0."InterimTyp", 0) AS "InterimTyp", T0."{2}" AS "TaxDate", T0."DueDate",
  CASE WHEN T0."ShortName" <> T0."Account" THEN 'Y' ELSE 'N' END AS "IsPartner",
  CASE WHEN T0."ShortName" <> T0."Account" THEN IFNULL(CAST(P."DatevAcct" AS NVARCHAR(20)), '')
    ELSE IFNULL(CAST(A."DatevAcct" AS NVARCHAR(20)), '') END AS "DatevAccount",
  CASE WHEN T0."ShortName" <> T0."Account" THEN 'N' ELSE IFNULL(A."DatevAutoA", 'N') END AS "DatevAutoA"
FROM "JDT1" T0
  LEFT JOIN "OACT" A ON A."AcctCode" = T0."Account"
  LEFT JOIN "OCRD" P ON P."CardCode" = T0."ShortName"
WHERE T0."TransId" IN ({1})
ORDER BY T0."TransId", T0."Line_ID"
