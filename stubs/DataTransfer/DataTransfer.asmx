<%-- Stand-in for the maker's campaign data web service: the service class is DataTransferService.cs. --%>
<%@ WebService Language="C#" Class="DataTransfer.DataTransferService, DataTransfer" %>
