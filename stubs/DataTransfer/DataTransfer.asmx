<%@ WebService Language="C#" Class="DataTransfer.DataTransferService, DataTransfer" %>
