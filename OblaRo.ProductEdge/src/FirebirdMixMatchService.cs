using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;

namespace OblaRo.ProductEdge;
