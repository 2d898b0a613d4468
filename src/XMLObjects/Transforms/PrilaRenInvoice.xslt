<?xml version="1.0" encoding="utf-8"?>
<!-- A UBL invoice, bare or inside OutgoingInvoicesData, as a flat document for an accounting program. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:inv="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" exclude-result-prefixes="inv cbc cac">
  <xsl:output method="xml" encoding="utf-8" indent="yes" />
  <xsl:template match="/">
    <xsl:apply-templates select="(//inv:Invoice)[1]" />
  </xsl:template>
  <xsl:template match="inv:Invoice">
    <PrilaRenInvoice>
      <ProfileID>PrilaRenInvoice</ProfileID>
      <Number><xsl:value-of select="cbc:ID" /></Number>
      <IssueDate><xsl:value-of select="cbc:IssueDate" /></IssueDate>
      <Currency><xsl:value-of select="cbc:DocumentCurrencyCode" /></Currency>
      <SupplierOib><xsl:value-of select="cac:AccountingSupplierParty/cac:Party/cbc:EndpointID" /></SupplierOib>
      <SupplierName><xsl:value-of select="cac:AccountingSupplierParty/cac:Party/cac:PartyName/cbc:Name" /></SupplierName>
      <CustomerOib><xsl:value-of select="cac:AccountingCustomerParty/cac:Party/cbc:EndpointID" /></CustomerOib>
      <CustomerName><xsl:value-of select="cac:AccountingCustomerParty/cac:Party/cac:PartyName/cbc:Name" /></CustomerName>
      <Lines>
        <xsl:for-each select="cac:InvoiceLine">
          <Line>
            <Number><xsl:value-of select="cbc:ID" /></Number>
            <Name><xsl:value-of select="cac:Item/cbc:Name" /></Name>
            <Quantity><xsl:value-of select="cbc:InvoicedQuantity" /></Quantity>
            <Amount><xsl:value-of select="cbc:LineExtensionAmount" /></Amount>
          </Line>
        </xsl:for-each>
      </Lines>
      <PayableAmount><xsl:value-of select="cac:LegalMonetaryTotal/cbc:PayableAmount" /></PayableAmount>
    </PrilaRenInvoice>
  </xsl:template>
</xsl:stylesheet>
