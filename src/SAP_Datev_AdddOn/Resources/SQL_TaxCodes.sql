SELECT T0.[Code] AS TaxSignSAP, T0.[EffecDate], isnull(T0.[DatevCode], -1) AS TaxSignDatev,
  isnull(T0.[DatevSachv], '') AS SachverhaltLL, isnull(T0.[Rate], -1) AS TaxRate
FROM dbo.[OVTG] T0
ORDER BY T0.[Code], T0.[EffecDate] DESC
