<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a ModulaF combined document into an HTML page. -->
<xsl:stylesheet version="1.0"
  xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
  xmlns:it="http://www.sellavio.co.jp/xmlns/modulaf/interim"
  xmlns:wr="http://www.sellavio.co.jp/xmlns/modulaf/wordref"
  xmlns:x="http://www.w3.org/1999/xhtml"
  exclude-result-prefixes="it wr x">
  <xsl:output method="html" encoding="utf-8"
    doctype-public="-//W3C//DTD HTML 4.01 Transitional//EN" />
  <xsl:param name="mf_dbase" />
  <xsl:param name="mf_addbase" />
  <xsl:param name="hostUriPath" />

  <xsl:template match="/it:modulafContent">
    <html>
      <head>
        <title>
          <!-- the primary module's title, else the first main module's -->
          <xsl:choose>
            <xsl:when test="it:module[@primary='true']/it:title"><xsl:apply-templates select="(it:module[@primary='true']/it:title)[1]/node()" /></xsl:when>
            <xsl:otherwise><xsl:apply-templates select="(it:module[@layout='main']/it:title)[1]/node()" /></xsl:otherwise>
          </xsl:choose>
          <xsl:if test="it:module/it:siteName"> - <xsl:value-of select="it:module/it:siteName" /></xsl:if>
        </title>
        <link rel="stylesheet" type="text/css" href="default.css" />
      </head>
      <body>
        <xsl:apply-templates select="it:div" />
        <!-- the Divider appends the main modules last, so each layout is written in its place -->
        <xsl:apply-templates select="it:module[@layout='head']" />
        <xsl:apply-templates select="it:module[@layout='main']" />
        <xsl:apply-templates select="it:module[@layout='side']" />
        <xsl:apply-templates select="it:module[@layout='foot']" />
        <xsl:apply-templates select="it:div" />
        <xsl:apply-templates select="it:returnURI" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="it:module">
    <div class="module {@layout}">
      <xsl:apply-templates />
      <xsl:if test="@option='external' and @id">
        <p class="external"><a href="{$mf_addbase}mf_ext={@id}">もっと見る</a></p>
      </xsl:if>
    </div>
  </xsl:template>

  <xsl:template match="it:returnURI">
    <p class="return"><a href="{.}">戻る</a></p>
  </xsl:template>

  <!-- a condition that was false leaves its modref behind -->
  <xsl:template match="it:modref" />

  <!-- site and administrator -->
  <xsl:template match="it:siteName">
    <h1><a href="default.modf"><xsl:value-of select="." /></a></h1>
  </xsl:template>
  <xsl:template match="it:administrator">
    <p class="administrator">管理者: <xsl:value-of select="it:name" /><xsl:text> </xsl:text><img src="{it:email/@pngImageUri}" alt="mail" /></p>
  </xsl:template>
  <xsl:template match="it:rss">
    <p class="rss"><a href="rss.aspx"><xsl:apply-templates /></a></p>
  </xsl:template>
  <xsl:template match="it:iconPicture">
    <img class="icon" src="{.}" alt="" />
  </xsl:template>

  <xsl:template match="it:module/it:title">
    <h2><xsl:apply-templates /></h2>
  </xsl:template>
  <xsl:template match="it:title"><xsl:apply-templates /></xsl:template>

  <xsl:template match="it:body">
    <div class="body"><xsl:apply-templates /></div>
  </xsl:template>

  <xsl:template match="it:whiteSeparatorBetweenParagraphs">
    <div class="spaceBetweenPara"></div>
  </xsl:template>

  <!-- one article -->
  <xsl:template match="it:module/it:date | it:item/it:date">
    <span class="date"><xsl:value-of select="." /></span><xsl:text> </xsl:text>
  </xsl:template>
  <xsl:template match="it:author">
    <span class="author"><xsl:value-of select="it:name" /></span><xsl:text> </xsl:text>
  </xsl:template>
  <xsl:template match="it:totalAccessCount">
    <span class="access">累計 <xsl:value-of select="." /></span><xsl:text> </xsl:text>
  </xsl:template>
  <xsl:template match="it:recentlyAccessCount">
    <span class="access">最近 <xsl:value-of select="." /></span><xsl:text> </xsl:text>
  </xsl:template>
  <xsl:template match="it:module/it:contentID" />

  <!-- a keyword path, each step linking to its cover page -->
  <xsl:template match="it:keyword">
    <span class="keyword"><xsl:apply-templates select="it:item" mode="keyword" /></span><xsl:text> </xsl:text>
  </xsl:template>
  <xsl:template match="it:item" mode="keyword">
    <xsl:if test="position() > 1">→</xsl:if>
    <xsl:choose>
      <xsl:when test="@code != ''"><a href="default.modf?s={@code}"><xsl:value-of select="it:title" /></a></xsl:when>
      <xsl:otherwise><xsl:value-of select="it:title" /></xsl:otherwise>
    </xsl:choose>
    <xsl:if test="it:prev"> [<a href="Content.modf?id={it:prev/it:contentID}">前: <xsl:value-of select="it:prev/it:title" /></a>]</xsl:if>
    <xsl:if test="it:next"> [<a href="Content.modf?id={it:next/it:contentID}">次: <xsl:value-of select="it:next/it:title" /></a>]</xsl:if>
  </xsl:template>

  <!-- lists of articles or keywords -->
  <xsl:template match="it:referList">
    <ul class="referList"><xsl:apply-templates select="it:item" mode="refer" /></ul>
  </xsl:template>
  <xsl:template match="it:item" mode="refer">
    <li>
      <xsl:if test="it:rank"><xsl:value-of select="it:rank" />. </xsl:if>
      <xsl:choose>
        <xsl:when test="it:contentID"><a href="Content.modf?id={it:contentID}"><xsl:value-of select="it:title" /></a><xsl:text> </xsl:text></xsl:when>
        <xsl:when test="it:title"><xsl:value-of select="it:title" /><xsl:text> </xsl:text></xsl:when>
      </xsl:choose>
      <xsl:apply-templates select="it:date | it:keyword" />
      <xsl:if test="it:lastUpdatedDate"><span class="date"><xsl:value-of select="it:lastUpdatedDate" /></span></xsl:if>
      <xsl:if test="it:summary"><div class="summary"><xsl:value-of select="it:summary" /></div></xsl:if>
      <xsl:if test="it:referList"><xsl:apply-templates select="it:referList" /></xsl:if>
    </li>
  </xsl:template>

  <!-- attached files of an article -->
  <xsl:template match="it:pictureFileMenu">
    <div class="picture">
      <a href="Pic.aspx?id={ancestor::it:module/it:contentID}&amp;n={@fileNumber}"><img src="{it:thumbNailUri}" alt="{it:description}" /></a>
      <xsl:value-of select="it:description" />
      <xsl:for-each select="it:sizes/it:size">
        <xsl:text> </xsl:text><a href="Pic.aspx?id={ancestor::it:module/it:contentID}&amp;n={../../@fileNumber}&amp;w={@width}"><xsl:value-of select="@width" />x<xsl:value-of select="@height" /></a>
      </xsl:for-each>
    </div>
  </xsl:template>
  <xsl:template match="it:attachedFileMenu">
    <div class="attached"><a href="{it:uri}"><xsl:value-of select="it:description" /></a></div>
  </xsl:template>

  <!-- navigation, trackbacks -->
  <xsl:template match="it:contentNavigation">
    <div class="navigation"><xsl:apply-templates select="it:keyword" /></div>
  </xsl:template>
  <xsl:template match="it:trackBackList">
    <ul class="trackBackList">
      <xsl:for-each select="it:item">
        <li><span class="date"><xsl:value-of select="it:date" /></span><xsl:text> </xsl:text><a href="{it:uri}"><xsl:value-of select="it:title" /></a> (<xsl:value-of select="it:from" />) <xsl:value-of select="it:digest" /></li>
      </xsl:for-each>
    </ul>
  </xsl:template>
  <xsl:template match="it:trackBackURI">
    <p class="trackBackURI"><xsl:apply-templates select="it:item/*" /></p>
  </xsl:template>

  <!-- errors of outside services -->
  <xsl:template match="it:error">
    <div class="error"><xsl:apply-templates /></div>
  </xsl:template>

  <!-- placeholders for words and addresses -->
  <xsl:template match="wr:rssURI">RSS</xsl:template>
  <xsl:template match="wr:copyright">Copyright</xsl:template>
  <xsl:template match="wr:sameCategoryList">同じカテゴリのコンテンツ</xsl:template>
  <xsl:template match="wr:subKeywordList">下位のキーワード</xsl:template>
  <xsl:template match="wr:allKeywordList">すべてのキーワード</xsl:template>
  <xsl:template match="wr:trackBackUriForThisContent">このコンテンツへのTrackBack URI</xsl:template>
  <xsl:template match="wr:trackBackURI">
    <xsl:value-of select="$hostUriPath" />tb.aspx/<xsl:value-of select="ancestor::it:module/it:contentID" />
  </xsl:template>
  <xsl:template match="wr:keywordTopURI">default.modf?kw=<xsl:value-of select="@keywordIdentifier" /></xsl:template>
  <xsl:template match="it:attribute">
    <xsl:attribute name="{it:name}"><xsl:apply-templates select="it:value" /></xsl:attribute>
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
