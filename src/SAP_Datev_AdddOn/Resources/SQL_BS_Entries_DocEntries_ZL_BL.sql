SELECT CASE T0.[InvType]
    WHEN '13' THEN (SELECT D.[DocNum] FROM dbo.[OINV] D WHERE D.[DocEntry] = T0.[DocEntry])
    WHEN '14' THEN (SELECT D.[DocNum] FROM dbo.[ORIN] D WHERE D.[DocEntry] = T0.[DocEntry])
    WHEN '18' THEN (SELECT D.[DocNum] FROM dbo.[OPCH] D WHERE D.[DocEntry] = T0.[DocEntry])
    WHEN '19' THEN (SELECT D.[DocNum] FROM dbo.[ORPC] D WHERE D.[DocEntry] = T0.[DocEntry])
    ELSE T0.[DocEntry] END AS OriginDocNum
FROM dbo.[{0}2] T0
WHERE T0.[DocNum] = {1}
ORDER BY T0.[InvoiceId]
