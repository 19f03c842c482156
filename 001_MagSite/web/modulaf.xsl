<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a ModulaF combined document into an HTML page. -->
<xsl:stylesheet version="1.0"
  xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
  xmlns:it="http://www.sellavio.co.jp/xmlns/modulaf/interim"
  xmlns:x="http://www.w3.org/1999/xhtml"
  exclude-result-prefixes="it x">
  <xsl:output method="html" encoding="utf-8"
    doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" />
  <xsl:param name="mf_dbase" />

  <xsl:template match="/it:modulafContent">
    <html>
      <head>
        <title><xsl:value-of select="(it:module/it:title)[1]" /></title>
        <link rel="stylesheet" type="text/css" href="default.css" />
      </head>
      <body>
        <xsl:apply-templates select="it:div" />
        <xsl:apply-templates select="it:module[not(@layout='hidden')]" />
        <xsl:apply-templates select="it:div" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="it:module">
    <div class="module {@layout}">
      <xsl:apply-templates />
    </div>
  </xsl:template>

  <xsl:template match="it:title">
    <h2><xsl:apply-templates /></h2>
  </xsl:template>

  <xsl:template match="it:body">
    <div class="body"><xsl:apply-templates /></div>
  </xsl:template>

  <!-- paging: one link for each page but the current one -->
  <xsl:template match="it:div">
    <p class="pages">
      <xsl:call-template name="page">
        <xsl:with-param name="n" select="1" />
      </xsl:call-template>
    </p>
  </xsl:template>

  <xsl:template name="page">
    <xsl:param name="n" />
    <xsl:choose>
      <xsl:when test="$n = @number"><strong><xsl:value-of select="$n" /></strong></xsl:when>
      <xsl:otherwise><a href="{$mf_dbase}mf_d={$n}"><xsl:value-of select="$n" /></a></xsl:otherwise>
    </xsl:choose>
    <xsl:text> </xsl:text>
    <xsl:if test="$n &lt; @all">
      <xsl:call-template name="page">
        <xsl:with-param name="n" select="$n + 1" />
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- XHTML is copied through without its namespace -->
  <xsl:template match="x:*">
    <xsl:element name="{local-name()}">
      <xsl:copy-of select="@*" />
      <xsl:apply-templates />
    </xsl:element>
  </xsl:template>

  <xsl:template match="it:*" />
</xsl:stylesheet>
