/*
 * Produces a Spanish copy of a Firebird manager report when the language setting is "1", and
 * otherwise passes the report through untouched. Apply is the entry point: it copies the report
 * with a with expression and rewrites its title, subtitle, column labels, total labels and the
 * labels of a small set of recognised sections. Every translation goes through TranslateHeading,
 * which looks the text up in one shared English-to-Spanish table and keeps any text the table
 * lacks in English. Title picks the English title from the report key before translating it, and
 * IsStandardSection decides which sections are rewritten at all.
 */
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using System.IO.Compression;

namespace OblaRo.ProductEdge;

/// <summary>
/// Holds no state besides the Labels table, which no member changes after it is built, so each
/// method's result depends only on its arguments.
/// </summary>
static class ManagerReportLanguage
{
    /// <summary>
    /// English-to-Spanish text table used by every translation in this class. Lookups ignore case,
    /// so "DATE" and "date" both give "Fecha", but spacing and punctuation must match exactly: "On
    /// hand" and "OnHand" are separate entries. Entries are set through the indexer, so a key
    /// repeated under case-insensitive comparison would silently replace the earlier value instead
    /// of throwing. Several keys share one value, such as "Total paid" and "Total Paid Out", or
    /// "Station" and "Lane". The "{count}" token is kept verbatim in the Spanish text, so the same
    /// placeholder appears in either language.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Gross sales report"] = "Reporte de ventas brutas",
        ["Cashier sales report"] = "Reporte de ventas por cajero",
        ["Hourly sales report"] = "Reporte de ventas por hora",
        ["PaidOut report"] = "Reporte de PaidOut",
        ["Department sales report"] = "Reporte de ventas por departamento",
        ["Daily sales conciliation"] = "Conciliación diaria de ventas",
        ["Card transactions report"] = "Reporte de transacciones con tarjeta",
        ["eWIC transaction detail"] = "Detalle de transacciones eWIC",
        ["Gross sales by station"] = "Ventas brutas por estación",
        ["Sales amounts by station"] = "Importes de ventas por estación",
        ["Customer list"] = "Lista de clientes",
        ["Customer statement"] = "Estado de cuenta del cliente",
        ["Aged account receivable"] = "Antigüedad de cuentas por cobrar",
        ["Customer history sale"] = "Historial de ventas del cliente",
        ["Loyalty member list"] = "Lista de clientes de fidelidad",
        ["Price list"] = "Lista de precios",
        ["Item sale history"] = "Historial de ventas del artículo",
        ["Inventory valuation"] = "Valoración del inventario",
        ["Physical inventory worksheet"] = "Hoja de inventario físico",
        ["Negative on hand"] = "Existencias negativas",
        ["Special promotion prices"] = "Precios especiales de promoción",
        ["Mix & Match report"] = "Reporte de Mix & Match",
        ["Price change audit"] = "Auditoría de cambios de precio",
        ["Inventory adjustments"] = "Ajustes de inventario",
        ["Top & bottom selling items"] = "Artículos de mayor y menor venta",
        ["Date"] = "Fecha",
        ["Time"] = "Hora",
        ["Description"] = "Descripción",
        ["Name"] = "Nombre",
        ["Customer"] = "Cliente",
        ["Vendor"] = "Proveedor",
        ["Cashier"] = "Cajero",
        ["Station"] = "Estación",
        ["Department"] = "Departamento",
        ["Section"] = "Sección",
        ["Quantity"] = "Cantidad",
        ["Price"] = "Precio",
        ["Cost"] = "Costo",
        ["Amount"] = "Importe",
        ["Balance"] = "Saldo",
        ["Invoice"] = "Factura",
        ["Reference"] = "Referencia",
        ["Items sold"] = "Artículos vendidos",
        ["Quantity sold"] = "Cantidad vendida",
        ["Telephone"] = "Teléfono",
        ["Address"] = "Dirección",
        ["Due date"] = "Fecha de vencimiento",
        ["On hand"] = "Existencias",
        ["Unit cost"] = "Costo unitario",
        ["Profit"] = "Ganancia",
        ["Information Tax"] = "Información de impuestos",
        ["Type Payment Information"] = "Información de formas de pago",
        ["Other Information"] = "Otra información",
        ["Expense"] = "Gastos",
        ["Non Tax"] = "No gravado",
        ["Net Sale"] = "Venta neta",
        ["Gross Sale"] = "Venta bruta",
        ["Total Taxes"] = "Total de impuestos",
        ["Cash"] = "Efectivo",
        ["Debit"] = "Débito",
        ["Credit"] = "Crédito",
        ["Gift card"] = "Tarjeta de regalo",
        ["Check"] = "Cheque",
        ["On Account"] = "A cuenta",
        ["Recycle Deposit CDL"] = "Depósito de reciclaje CDL",
        ["Total Discount"] = "Descuento total",
        ["Total Return"] = "Devoluciones totales",
        ["Cancel Transaction"] = "Transacciones canceladas",
        ["Void"] = "Anulaciones",
        ["Bills Cash Paid Out"] = "Facturas pagadas en efectivo",
        ["Bills Check Paid"] = "Facturas pagadas con cheque",
        ["Total Paid Out"] = "Total pagado",
        ["# of Sale"] = "Cantidad de ventas",
        ["% of Sale"] = "% de ventas",
        ["Average ticket"] = "Ticket promedio",
        ["Cash bank deposit"] = "Depósito bancario en efectivo",
        ["Count Z-Out"] = "Cantidad de Z-Out",
        ["Cash paid"] = "Pagado en efectivo",
        ["Check paid"] = "Pagado con cheque",
        ["Total paid"] = "Total pagado",
        ["All stations"] = "Todas las estaciones",
        ["Transactions"] = "Transacciones",
        ["Count"] = "Cantidad",
        ["Grand total"] = "Total general",
        ["Tax collected"] = "Impuesto recaudado",
        ["to"] = "a",
        ["Open calendar"] = "Abrir calendario",
        ["Previous month"] = "Mes anterior",
        ["Next month"] = "Mes siguiente",
        ["Lane"] = "Estación",
        ["Net amount"] = "Importe neto",
        ["Due"] = "Pendiente",
        ["121-More"] = "121 o más",
        ["Receipt doc"] = "Documento de recibo",
        ["Pay receipt"] = "Pago recibido",
        ["Qty sale"] = "Cantidad vendida",
        ["Price total"] = "Precio total",
        ["No. Invoice"] = "N.º de factura",
        ["OnHand"] = "Existencias",
        ["Code/Ref"] = "Código/Ref.",
        ["Cost unit"] = "Costo unitario",
        ["Price sale"] = "Precio de venta",
        ["Cost total"] = "Costo total",
        ["Profit $"] = "Ganancia $",
        ["Profit %"] = "Ganancia %",
        ["Physical count"] = "Conteo físico",
        ["Promo price"] = "Precio promocional",
        ["Limit per sale"] = "Límite por venta",
        ["Min sale"] = "Venta mínima",
        ["Previous cost"] = "Costo anterior",
        ["Previous price"] = "Precio anterior",
        ["Updated cost"] = "Costo actualizado",
        ["Updated price"] = "Precio actualizado",
        ["No. Doc"] = "N.º de documento",
        ["Qty adjust"] = "Cantidad ajustada",
        ["Old balance"] = "Saldo anterior",
        ["Price Approval"] = "Precio aprobado",
        ["End"] = "Fin",
        ["Set time"] = "Establecer hora",
        ["Add clock-out time"] = "Agregar hora de salida",
        ["All"] = "Todos",
        ["Item"] = "Artículo",
        ["Category"] = "Categoría",
        ["Division"] = "División",
        ["Gross sales by business date"] = "Ventas brutas por fecha comercial",
        ["Tender distribution from Gross Sales"] = "Distribución de pagos de las ventas brutas",
        ["Amount and percentage for every hour with sales"] = "Importe y porcentaje por cada hora con ventas",
        ["Gross sales by cashier"] = "Ventas brutas por cajero",
        ["Gross sales performance by department"] = "Ventas brutas por departamento",
        ["Ranked by sales amount · Items and quantity shown separately"] = "Ordenados por importe de venta · Artículos y cantidades por separado",
        ["No cashier sales were found for this period."] = "No se encontraron ventas por cajero en este período.",
        ["Live Firebird · Manager Reports"] = "Firebird en vivo · Reportes administrativos",
        ["Updated"] = "Actualizado",
        ["Refreshing live data…"] = "Actualizando datos en vivo…",
        ["Preparing OblaRo report…"] = "Preparando reporte de OblaRo…",
        ["Preparing the OblaRo Clock In & Out PDF…"] = "Preparando el PDF de entradas y salidas de OblaRo…",
        ["The clock report could not be read from Firebird."] = "No se pudo leer el reporte de horario desde Firebird.",
        ["The PDF could not be created."] = "No se pudo crear el PDF.",
        ["Choose a valid date range. The end date cannot be before the start date."] = "Seleccione un período válido. La fecha final no puede ser anterior a la inicial.",
        ["Taxable 1"] = "Base imponible 1",
        ["Taxable 2"] = "Base imponible 2",
        ["Taxable 3"] = "Base imponible 3",
        ["No. Trans."] = "N.º de transacción",
        ["Card Type"] = "Tipo de tarjeta",
        ["Transaction"] = "Transacción",
        ["Authcode"] = "Código de autorización",
        ["RefNo"] = "N.º de referencia",
        ["Cat / Sub"] = "Categoría / Subcategoría",
        ["Qty Orig"] = "Cantidad original",
        ["Price Orig"] = "Precio original",
        ["Qty Approval"] = "Cantidad aprobada",
        ["Choose cashier"] = "Seleccione cajero",
        ["PELRAVEL.DAT and Firebird connection"] = "Conexión de PELRAVEL.DAT y Firebird",
        ["PELRAVEL.DAT configuration"] = "Configuración de PELRAVEL.DAT",
        ["OblaRo installation"] = "Instalación de OblaRo",
        ["Verify Firebird"] = "Verificar Firebird",
        ["· credentials protected by Product Edge"] = "· credenciales protegidas por Product Edge",
        ["Loading linked access user..."] = "Cargando usuario de acceso vinculado...",
        ["Permission synchronization"] = "Sincronización de permisos",
        ["Enter a report name."] = "Ingrese un nombre para el reporte.",
        ["Choose at least one column."] = "Seleccione al menos una columna.",
        ["Give every column a title."] = "Asigne un título a cada columna.",
        ["Choose the date field."] = "Seleccione el campo de fecha.",
        ["Sales and close-out reports need a date range."] = "Los reportes de ventas y cierres requieren un período de fechas.",
        ["Choose up to 30 columns."] = "Seleccione hasta 30 columnas.",
        ["Reading current Firebird records…"] = "Leyendo registros actuales de Firebird…",
        ["Report saved. Open it from My reports whenever you need current results."] = "Reporte guardado. Ábralo desde Mis reportes para consultar resultados actuales.",
        ["Allow pop-ups to print this report."] = "Permita ventanas emergentes para imprimir este reporte.",
        ["Preview stopped."] = "Vista previa detenida.",
        ["Saving report…"] = "Guardando reporte…",
        ["Reading records…"] = "Leyendo registros…",
        ["{count} rows loaded."] = "{count} filas cargadas.",
        ["The row limit was reached; narrow the criteria for a complete report."] = "Se alcanzó el límite de filas; ajuste los criterios para obtener un reporte completo.",
        ["All matching rows are shown."] = "Se muestran todas las filas coincidentes.",
        ["Print / Save as PDF"] = "Imprimir / Guardar como PDF",
        ["displayed rows"] = "filas mostradas",
        ["Row limit reached — narrow criteria for a complete report"] = "Límite de filas alcanzado — ajuste los criterios para obtener un reporte completo",
        ["Totals apply only to displayed rows. Live Firebird data; report definitions do not store a copy of the results."] = "Los totales corresponden solo a las filas mostradas. Datos actuales de Firebird; las definiciones de reportes no guardan una copia de los resultados.",
        ["Family"] = "Familia",
        ["Selection"] = "Selección",
        ["Wildcard"] = "Comodín",
        ["Point Bonus"] = "Puntos de bonificación",
        ["Maxonhand"] = "Existencias máximas",
        ["Minonhand"] = "Existencias mínimas",
        ["Order Point"] = "Punto de pedido",
        ["Datecreated"] = "Fecha de creación",
        ["Dateup"] = "Fecha de actualización",
        ["Units per case"] = "Unidades por caja",
        ["Image Path"] = "Ruta de imagen",
        ["Notdiscount"] = "Sin descuento",
        ["Controlled"] = "Controlado",
        ["Qty Ask"] = "Solicitar cantidad",
        ["Price Ask"] = "Solicitar precio",
        ["Users"] = "Usuarios",
        ["Addplustax"] = "Agregar impuesto",
        ["Unitprice"] = "Precio unitario",
        ["Unitsymbol"] = "Símbolo de unidad",
        ["Casecost"] = "Costo por caja",
        ["Kdsdescrip"] = "Descripción KDS",
        ["Unitsale1"] = "Unidad de venta 1",
        ["Unitsale2"] = "Unidad de venta 2",
        ["Unitsale3"] = "Unidad de venta 3",
        ["Unitsale4"] = "Unidad de venta 4",
        ["Unitsale5"] = "Unidad de venta 5",
        ["Unitname1"] = "Nombre de unidad 1",
        ["Unitname2"] = "Nombre de unidad 2",
        ["Unitname3"] = "Nombre de unidad 3",
        ["Unitname4"] = "Nombre de unidad 4",
        ["Unitname5"] = "Nombre de unidad 5",
        ["Price2"] = "Precio 2",
        ["Price3"] = "Precio 3",
        ["Price4"] = "Precio 4",
        ["Price5"] = "Precio 5",
        ["Numstock1"] = "Número de stock 1",
        ["Numstock2"] = "Número de stock 2",
        ["Numstock3"] = "Número de stock 3",
        ["Markupdef"] = "Mark-up predeterminado"
    };

    /// <summary>
    /// Returns the Spanish text for a case-insensitive exact match, or the label itself when the
    /// table has no entry, so an untranslated heading stays in English rather than failing. For
    /// example, "Profit %" gives "Ganancia %", while "Profit margin" comes back unchanged. A null
    /// label throws from the dictionary lookup.
    /// </summary>
    internal static string TranslateHeading(string label) =>
        Labels.GetValueOrDefault(label, label);

    /// <summary>
    /// Chooses the English title from the report key rather than from report.Title, so a known key
    /// always yields its standard Spanish title, whatever title the report carried. For example,
    /// "hourly-sales" becomes "Hourly sales report" and then "Reporte de ventas por hora". Key
    /// matching is exact and case-sensitive. For any other key, the report's own Title is passed to
    /// TranslateHeading, so it is translated only if it equals a table entry and is otherwise kept
    /// as is.
    /// </summary>
    private static string Title(FirebirdManagerReport report) =>
        TranslateHeading(report.Key switch
        {
            "gross-sales" => "Gross sales report",
            "cashier-sales" => "Cashier sales report",
            "hourly-sales" => "Hourly sales report",
            "paidout-list" => "PaidOut report",
            "sale-department" => "Department sales report",
            "conciliation-daily-sales" => "Daily sales conciliation",
            "cards-daily-transactions" => "Card transactions report",
            "ewic-transactions" => "eWIC transaction detail",
            "gross-sales-by-station" => "Gross sales by station",
            "amount-sales-by-station" => "Sales amounts by station",
            "customer-list" => "Customer list",
            "customer-statement" => "Customer statement",
            "aged-receivables" => "Aged account receivable",
            "customer-history" => "Customer history sale",
            "loyalty-members" => "Loyalty member list",
            "item-price-list" => "Price list",
            "item-sale-history" => "Item sale history",
            "inventory-valuation" => "Inventory valuation",
            "physical-inventory-worksheet" => "Physical inventory worksheet",
            "negative-on-hand" => "Negative on hand",
            "special-promo-prices" => "Special promotion prices",
            "mix-match-report" => "Mix & Match report",
            "price-change-audit" => "Price change audit",
            "inventory-adjustments" => "Inventory adjustments",
            "top-bottom-items" => "Top & bottom selling items",
            _ => report.Title
        });

    /// <summary>
    /// Returns a new report built with a with expression and leaves the input unchanged; the
    /// Columns, Totals and Sections arrays are freshly built. Spanish is set to true only on this
    /// translated copy. Columns and totals whose key is "tender" keep their label, and every other
    /// label goes through TranslateHeading. A total keyed "average" and labelled "% of Sale" is
    /// relabelled "Average ticket", so it shows "Ticket promedio" rather than "% de ventas". An
    /// "average" total with any other label is translated as it stands.
    /// </summary>
    internal static FirebirdManagerReport Apply(
        FirebirdManagerReport report, string language)
    {
        // Only the code "1", after trimming surrounding whitespace, selects Spanish, so " 1 "
        // qualifies. Any other value, such as "0", "" or "es", returns the very same instance. A
        // null language throws on Trim.
        if (language.Trim() != "1") return report;
        return report with
        {
            Spanish = true,
            Title = Title(report),
            Subtitle = report.Subtitle == "All stations"
                ? TranslateHeading(report.Subtitle)
                : Regex.Replace(report.Subtitle,
                @"\b(Department|Section|Category|Division|Vendor|Item): (All|\d+)(?= - |$)",
                match => TranslateHeading(match.Groups[1].Value) + ": " +
                    (match.Groups[2].Value == "All" ? "Todos" : match.Groups[2].Value)),
            Columns = report.Columns.Select(column => column.Key == "tender"
                ? column : column with { Label = TranslateHeading(column.Label) }).ToArray(),
            Totals = report.Totals.Select(metric => metric.Key == "tender"
                ? metric : metric with
                {
                    Label = TranslateHeading(metric.Key == "average" &&
                        metric.Label == "% of Sale"
                        ? "Average ticket" : metric.Label)
                }).ToArray(),
            Sections = report.Sections.Select(section =>
                IsStandardSection(section)
                    ? section with
                    {
                        Title = TranslateHeading(section.Title),
                        Lines = section.Lines.Select((line, index) => section.Key == "payments" && index == 9
                            ? line : line with { Label = TranslateHeading(line.Label) }).ToArray()
                    }
                    : section).ToArray()
        };
    }

    /// <summary>
    /// Treats a section as one of the fixed summary blocks only when both its key and its English
    /// title match a known pair. For example, key "tax" with title "Information Tax" matches, and
    /// Apply turns that title into "Información de impuestos". Any other key, or a known key with a
    /// different title, returns false, and Apply then copies that section unchanged, lines
    /// included. For a standard section, Apply translates the title and every line label, except
    /// the line at index 9 (the tenth line) of the "payments" section, which keeps its label.
    /// </summary>
    private static bool IsStandardSection(FirebirdManagerReportSection section) =>
        section.Key switch
        {
            "tax" => section.Title == "Information Tax",
            "payments" => section.Title == "Type Payment Information",
            "other" => section.Title == "Other Information",
            "expense" => section.Title == "Expense",
            _ => false
        };
}
