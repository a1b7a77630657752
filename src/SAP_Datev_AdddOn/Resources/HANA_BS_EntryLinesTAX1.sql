SELECT T0."JrnlEntry" AS "TransId", IFNULL(T1."SrcLineNum", -1) AS "SrcLineNum", IFNULL(T1."SrcArrType", -1) AS "SrcArrType",
  T1."TaxCode", T1."BaseSum", T1."TaxSum", T1."CrditDebit", IFNULL(CAST(A."DatevAcct" AS NVARCHAR(20)), '') AS "TransAcct"
FROM "OTAX" T0
  INNER JOIN "TAX1" T1 ON T1."AbsEntry" = T0."AbsEntry"
  LEFT JOIN "OACT" A ON A."AcctCode" = T1."BaseAcct"
WHERE T0."JrnlEntry" IN ({0})
ORDER BY T0."JrnlEntry", T1."LineSeq"
