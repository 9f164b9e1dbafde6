/*
 * Exposes three data providers to the host and routes its requests to them. GetDataTable picks a
 * provider by the request's model GUID. For the items provider it either runs a send or cancel
 * action or builds a table. It then applies the free-text row filter and returns a data set
 * holding one table. SetLargeDataTable handles bulk updates for the items provider only:
 * BuildRowRequest turns each row into its own request, sends are grouped by API key and posted in
 * batches, and cancels run row by row. RunPluginConfiguration sets the HTTP options and creates
 * the local log table that the error paths write to.
 */
using ERPIO.AppSDK.Shared.Enums;
using ERPIO.AppSDK.Shared.Interfaces;
using ERPIO.AppSDK.Shared.Models;
using ERPIO.AppSDK.Shared.Plugins.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;

namespace e1_pripsano
{
    public class Plugin : IgwPlugin1
    {
        public string PluginVersion => PluginInfo.PluginVersion;
        public Guid PluginGID => Guid.Parse("7E3B2A91-6C4D-4F08-A5B7-1D9E0C8F2A64");
        public string PluginName => "e1_pripsano";
        public string PluginDescription => "Integrácia služby Připsáno (QR platby, párovanie úhrad)";

        //3 providery (1 provider = 1 dátová tabuľka = 1 model)
        public List<PluginProvider1> GetAvailableModels(IPluginHost IHost)
        {
            // Only the items provider declares actions; the results and health providers get empty
            // action lists, so here they only serve tables.
            return new List<PluginProvider1> {
                new PluginProvider1 { PluginGIDModel = ProviderItems.PluginGIDModel, PubName = ProviderItems.PubName, SysName = ProviderItems.SysName, Description = ProviderItems.Description, AvailableParams = ProviderItems.AvailableParams, AvailableActions = ProviderItems.AvailableActions },
                new PluginProvider1 { PluginGIDModel = ProviderResults.PluginGIDModel, PubName = ProviderResults.PubName, SysName = ProviderResults.SysName, Description = ProviderResults.Description, AvailableParams = ProviderResults.AvailableParams, AvailableActions = new List<PluginProvider1>() },
                new PluginProvider1 { PluginGIDModel = ProviderHealth.PluginGIDModel, PubName = ProviderHealth.PubName, SysName = ProviderHealth.SysName, Description = ProviderHealth.Description, AvailableParams = ProviderHealth.AvailableParams, AvailableActions = new List<PluginProvider1>() }
            };
        }

        public DataSet GetDataTable(PluginRequest1 request, IPluginHost IHost)
        {
            DataSet ds = new DataSet("DB");
            DataTable table = null;
            try
            {
                // The model GUID selects the provider, and the action GUID is checked only for the
                // items provider. After a send or cancel, table stays null.
                if (request.PluginGIDModel == ProviderItems.PluginGIDModel)
                {
                    //1. Provider položiek: tabuľka + akcie Odoslať/Zrušiť
                    if (request.PluginGIDAction == ProviderItems.ActionSendGuid) ProviderItems.Send(request, IHost);
                    else if (request.PluginGIDAction == ProviderItems.ActionCancelGuid) ProviderItems.Cancel(request, IHost);
                    else table = ProviderItems.GetTable(request, IHost);
                }
                else if (request.PluginGIDModel == ProviderResults.PluginGIDModel) table = ProviderResults.GetTable(request, IHost);
                else if (request.PluginGIDModel == ProviderHealth.PluginGIDModel) table = ProviderHealth.GetTable(request, IHost);

                // The filter runs on every provider's table; a null table passes through
                // unchanged.
                table = Tools.CustomSearch(request, table);
            }
            catch (Exception ex)
            {
                // The error is logged to the local table, and then `throw;` rethrows it with its
                // original stack trace, so the host still sees the failure.
                Log.WriteLog("GetDataTable", Log.MessageType.ERROR, ex.Message, IHost);
                throw;
            }
            // On success the host always gets exactly one table: an empty one after an action or
            // for an unrecognised model GUID.
            ds.Tables.Add(table ?? new DataTable());
            return ds;
        }

        public void RunPluginConfiguration(IPluginHost IHost)
        {
            // These are process-wide settings. The `|=` adds TLS 1.2 to the protocols already
            // enabled instead of replacing them.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Log.PrepareTable(IHost);
        }

        public void SetLargeDataTable(PluginRequest1 request, DataTable tab, IPluginHost IHost)
        {
            //chyba jedného riadka neblokuje zvyšok.
            foreach (DataColumn col in tab.Columns)
            {
                // A column bound to a request parameter through ValName with no fixed Val gets
                // that parameter's name as its caption. BuildRowRequest then uses the caption as
                // the parameter name. For example, parameter "@Vs" bound to column "vs" makes each
                // row's vs cell arrive as "@Vs".
                if (request.Params.Params.Exists(p => p.ValName != null && p.ValName.Equals(col.ColumnName) && p.Val == null))
                    col.Caption = request.Params.Params.Where(p => p.ValName != null && p.ValName.Equals(col.ColumnName)).First().ParName;
            }

            // Only send and cancel on the items model are accepted. Anything else throws before
            // any row is touched, and the message carries the row count.
            bool isSend = request.PluginGIDModel == ProviderItems.PluginGIDModel && request.PluginGIDAction == ProviderItems.ActionSendGuid;
            bool isCancel = request.PluginGIDModel == ProviderItems.PluginGIDModel && request.PluginGIDAction == ProviderItems.ActionCancelGuid;
            if (!isSend && !isCancel)
                throw new InvalidOperationException("SetLargeDataTable: nepodporovaná akcia (" + tab.Rows.Count + " riadkov).");

            //Odoslať: skupiny podľa API kľúča, hromadne cez ProviderItems.SendBatch
            if (isSend)
            {
                List<ProviderItems.ItemIn> items = new List<ProviderItems.ItemIn>();
                foreach (DataRow row in tab.Rows)
                {
                    try
                    {
                        // A row that fails to parse is logged and left out of every batch.
                        items.Add(ProviderItems.ParseItem(BuildRowRequest(request, tab, row)));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("SetLargeDataTable", Log.MessageType.ERROR, ex.Message, IHost);
                    }
                }
                Exception sendError = null;
                // One SendBatch call is made per distinct API key. For example, rows with keys A,
                // A and B give two calls, the first with two items.
                foreach (var group in items.GroupBy(i => i.ApiKey))
                {
                    try
                    {
                        // Items that the response marks as rejected are only logged, with their
                        // VS; they do not raise. A missing error code falls back to "odmitnuto".
                        foreach (var item in ProviderItems.SendBatch(group.Key, group.ToList()))
                            if (item.Rejected)
                                Log.WriteLog("SetLargeDataTable", Log.MessageType.ERROR, PripsanoClient.ErrorMessage(item.ErrorCode ?? "odmitnuto", item.ErrorMessage, 0) + " (VS " + item.Vs + ")", IHost);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("SetLargeDataTable", Log.MessageType.ERROR, ex.Message, IHost);
                        // Only the first batch failure is kept. The remaining key groups are still
                        // sent, and that first error is thrown once all groups have run.
                        sendError = sendError ?? ex;
                    }
                }
                if (sendError != null) throw sendError;
            }
            else
            {
                //Zrušiť: po riadkoch
                foreach (DataRow row in tab.Rows)
                {
                    try
                    {
                        // Cancel failures are logged per row and never rethrown, so the cancel
                        // branch does not fail the call as a whole.
                        ProviderItems.Cancel(BuildRowRequest(request, tab, row), IHost);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("SetLargeDataTable", Log.MessageType.ERROR, ex.Message, IHost);
                    }
                }
            }
        }

        //nový požiadavkový objekt pre jeden riadok UPDATE tabuľky (parametre z riadkových stĺpcov + chýbajúce pôvodné)
        private static PluginRequest1 BuildRowRequest(PluginRequest1 request, DataTable tab, DataRow row)
        {
            // The new request copies only SQLcmd from the original and gets a fresh parameter
            // list.
            PluginRequest1 r = new PluginRequest1
            {
                Params = new ParamsObject1 { Params = new List<EParams1>() },
                SQLcmd = request.SQLcmd
            };
            // Every non-null cell becomes a parameter, named by the column caption if set, else by
            // the column name.
            for (int i = 0; i < row.ItemArray.Length; i++)
            {
                object v = row[i];
                if (v != null && v != DBNull.Value)
                    r.Params.Params.Add(new EParams1 { ParName = string.IsNullOrEmpty(tab.Columns[i].Caption) ? tab.Columns[i].ColumnName : tab.Columns[i].Caption, Val = v });
            }
            foreach (EParams1 par in request.Params.Params)
            {
                if (par.ValName != null && tab.Columns.Contains(par.ValName))
                {
                    // A fixed Val wins over the cell value. A name already added by the loop above
                    // is skipped, so a caption-named cell is not duplicated. With a fixed Val the
                    // caption was not set, so the row carries both the column name with the cell
                    // value and the ParName with the fixed value.
                    object v = par.Val ?? row[par.ValName];
                    if (v != null && v != DBNull.Value && !r.Params.Params.Any(p => p.ParName == par.ParName))
                        r.Params.Params.Add(new EParams1 { ParName = par.ParName, Val = v });
                }
                else if (par.ValName != null && par.Val != null && par.ParName == ProviderHealth.ParamApiKey && !r.Params.Params.Any(p => p.ParName == par.ParName))
                {
                    r.Params.Params.Add(new EParams1 { ParName = par.ParName, Val = par.Val });
                }
            }
            return r;
        }
    }
}
