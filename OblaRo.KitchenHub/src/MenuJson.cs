using System.Text.Json; using System.Text.Json.Serialization;
namespace OblaRo.KitchenHub; public static class MenuJson{ public static JsonSerializerOptions Options{get;}=new(){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower,DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull,WriteIndented=true};}
