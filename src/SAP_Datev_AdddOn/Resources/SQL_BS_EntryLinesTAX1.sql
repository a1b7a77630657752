SELECT T0.[JrnlEntry] AS TransId, isnull(T1.[SrcLineNum], -1) AS SrcLineNum, isnull(T1.[SrcArrType], -1) AS SrcArrType,
  T1.[TaxCode], T1.[BaseSum], T1.[TaxSum], T1.[CrditDebit], isnull(cast(A.[DatevAcct] as nvarchar(max)), '') AS TransAcct
FROM dbo.[OTAX] T0
  INNER JOIN dbo.[TAX1] T1 ON T1.[AbsEntry] = T0.[AbsEntry]
  LEFT JOIN dbo.[OACT] A ON A.[AcctCode] = T1.[BaseAcct]
WHERE T0.[JrnlEntry] IN ({0})
ORDER BY T0.[JrnlEntry], T1.[LineSeq]
