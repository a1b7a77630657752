SELECT T0.[TransId], T0.[Line_ID], T0.[ShortName], T0.[Debit], T0.[Credit],
  CASE WHEN T0.[Credit] <> 0 THEN 'C' ELSE 'D' END AS DebCred,
  isnull(T0.[VatLine], 'N') AS VatLine, isnull(T0.[LineMemo], '') AS LineMemo,
  isnull(T0.[{0}], '') AS ProfitCode, isnull(T0.[Project], '') AS Project,
  isnull(T0.[SourceLine], -1) AS SourceLine, isnull(T0.[DocArr], -1) AS DocArr, isnull(T0.[DocLine], -1) AS DocLine,
  isnull(T0.[InterimTyp], 0) AS InterimTyp, T0.[{2}] AS TaxDate, T0.[DueDate],
  CASE WHEN T0.[ShortName] <> T0.[Account] THEN 'Y' ELSE 'N' END AS IsPartner,
  CASE WHEN T0.[ShortName] <> T0.[Account] THEN isnull(cast(P.[DatevAcct] as nvarchar(max)), '')
    ELSE isnull(cast(A.[DatevAcct] as nvarchar(max)), '') END AS DatevAccount,
  CASE WHEN T0.[ShortName] <> T0.[Account] THEN 'N' ELSE isnull(A.[DatevAutoA], 'N') END AS DatevAutoA
FROM dbo.[JDT1] T0
  LEFT JOIN dbo.[OACT] A ON A.[AcctCode] = T0.[Account]
  LEFT JOIN dbo.[OCRD] P ON P.[CardCode] = T0.[ShortName]
WHERE T0.[TransId] IN ({1})
ORDER BY T0.[TransId], T0.[Line_ID]
