<%@ WebService Language="C#" CodeBehind="WebServiceTest.asmx.cs" Class="Web.api.WebServiceTest" %>
