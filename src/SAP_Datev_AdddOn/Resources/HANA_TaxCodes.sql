SELECT T0."Code" AS "TaxSignSAP", T0."EffecDate", IFNULL(T0."DatevCode", -1) AS "TaxSignDatev",
  IFNULL(T0."DatevSachv", '') AS "SachverhaltLL", IFNULL(T0."Rate", -1) AS "TaxRate"
FROM "OVTG" T0
ORDER BY T0."Code", T0."EffecDate" DESC
