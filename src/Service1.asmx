<%@ WebService Language="C#" Class="wsProtocolo.Service1" %>
