<?xml version="1.0" encoding="utf-8"?>
<!-- The XBRL instance from the mapping output: the output's root becomes xbrli:xbrl, keeping its
     namespaces and attributes; schemaRef, contexts, units and facts are copied below it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:xbrli="http://www.xbrl.org/2003/instance">
  <xsl:output method="xml" encoding="utf-8" indent="yes"/>
  <xsl:template match="/*">
    <xbrli:xbrl>
      <xsl:copy-of select="namespace::*|@*"/>
      <xsl:apply-templates select="node()"/>
    </xbrli:xbrl>
  </xsl:template>
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
