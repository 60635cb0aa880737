/*
 * Defines the JSON payloads for a mobile stocktake: an init request naming stock ids, a commit
 * request carrying counted quantities, and a backup request holding the same kind of counted lines
 * plus device and shopfront details. It also defines the responses for the audit check, commit,
 * and backup save, list and get. The types only carry data, with keys fixed by JsonPropertyName.
 * StocktakeCommitItem is shared by commit and backup requests, and StocktakeBackupGetResponse
 * returns a whole StocktakeBackupRequest, so a backup that is read back has the shape of a backup
 * request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model
{
    /// <summary>
    /// Stocktake init request from mobile.
    /// </summary>
    public class StocktakeInitRequest
    {
        /// <summary>
        /// The device id and name are nullable strings, so a request that omits them still
        /// deserializes, with nulls.
        /// </summary>
        [JsonPropertyName("mobile_device_id")]
        public string? MobileDeviceId { get; set; }
        
        [JsonPropertyName("mobile_device_name")]
        public string? MobileDeviceName { get; set; }
        
        /// <summary>
        /// Nullable, so an omitted start date stays null rather than becoming DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("date_started")]
        public DateTime? DateStarted { get; set; }
        
        /// <summary>
        /// Starts empty, so a body without a data key yields no items instead of a null list.
        /// </summary>
        [JsonPropertyName("data")]
        public List<StocktakeInitItem> Data { get; set; } = new();
    }

    /// <summary>
    /// Stocktake init item.
    /// </summary>
    public class StocktakeInitItem
    {
        /// <summary>
        /// Only the stock id is sent at init, and a missing key becomes 0.
        /// </summary>
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }
    }

    /// <summary>
    /// Stocktake commit request from mobile.
    /// </summary>
    public class StocktakeCommitRequest
    {
        [JsonPropertyName("mobile_device_id")]
        public string? MobileDeviceId { get; set; }
        
        [JsonPropertyName("mobile_device_name")]
        public string? MobileDeviceName { get; set; }
        
        [JsonPropertyName("date_started")]
        public DateTime? DateStarted { get; set; }
        
        /// <summary>
        /// DateStarted and DateEnded are nullable and independent, so nothing here requires the end
        /// to follow the start.
        /// </summary>
        [JsonPropertyName("date_ended")]
        public DateTime? DateEnded { get; set; }
        
        [JsonPropertyName("data")]
        public List<StocktakeCommitItem> Data { get; set; } = new();
    }

    /// <summary>
    /// Stocktake commit item.
    /// </summary>
    public class StocktakeCommitItem
    {
        /// <summary>
        /// Each line has its own nullable StocktakeDate and DateModified, separate from the
        /// request-level dates.
        /// </summary>
        [JsonPropertyName("stocktake_date")]
        public DateTime? StocktakeDate { get; set; }
        
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }
        
        /// <summary>
        /// A non-nullable double, so fractional counts pass through and a missing quantity arrives
        /// as 0, the same as a counted zero.
        /// </summary>
        [JsonPropertyName("quantity")]
        public double Quantity { get; set; }
        
        [JsonPropertyName("date_modified")]
        public DateTime? DateModified { get; set; }
    }

    /// <summary>
    /// Audit item.
    /// </summary>
    public class AuditItem
    {
        /// <summary>
        /// A string, so the date text is passed through as sent, without parsing.
        /// </summary>
        [JsonPropertyName("audit_date")]
        public string? AuditDate { get; set; }
        
        [JsonPropertyName("tran_type")]
        public string? TranType { get; set; }
        
        [JsonPropertyName("source_id")]
        public int SourceId { get; set; }
        
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }
        
        /// <summary>
        /// A double, so a movement can be negative or fractional.
        /// </summary>
        [JsonPropertyName("movement")]
        public double Movement { get; set; }
    }

    /// <summary>
    /// Stocktake backup request from mobile.
    /// </summary>
    public class StocktakeBackupRequest
    {
        [JsonPropertyName("mobile_device_id")]
        public string? MobileDeviceId { get; set; }
        
        [JsonPropertyName("mobile_device_name")]
        public string? MobileDeviceName { get; set; }
        
        /// <summary>
        /// Unlike the other stocktake requests, the backup carries a shopfront and a TotalStocks
        /// int. That count is set independently of Data.Count.
        /// </summary>
        [JsonPropertyName("shopfront")]
        public string? Shopfront { get; set; }
        
        [JsonPropertyName("total_stocks")]
        public int TotalStocks { get; set; }
        
        [JsonPropertyName("date_started")]
        public DateTime? DateStarted { get; set; }
        
        [JsonPropertyName("date_ended")]
        public DateTime? DateEnded { get; set; }
        
        /// <summary>
        /// Uses StocktakeCommitItem, the same line type as a commit request.
        /// </summary>
        [JsonPropertyName("data")]
        public List<StocktakeCommitItem> Data { get; set; } = new();
    }

    /// <summary>
    /// Stocktake init check response: the audit movements since the stocktake started.
    /// </summary>
    public class StocktakeAuditResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("shopfront_id")]
        public string? ShopfrontId { get; set; }

        [JsonPropertyName("shopfront_name")]
        public string? ShopfrontName { get; set; }

        [JsonPropertyName("mobile_device_id")]
        public string? MobileDeviceId { get; set; }

        [JsonPropertyName("mobile_device_name")]
        public string? MobileDeviceName { get; set; }

        [JsonPropertyName("total_stocks")]
        public int TotalStocks { get; set; }

        /// <summary>
        /// Starts empty, so with no movements the data key is written as an empty array unless it
        /// is set to null.
        /// </summary>
        [JsonPropertyName("data")]
        public List<AuditItem> Data { get; set; } = new();
    }

    /// <summary>
    /// Stocktake commit response, with the trial's stocktake allowance when one applies.
    /// </summary>
    public class StocktakeCommitResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        /// <summary>
        /// Inserted and Skipped are separate line counts. The class does not make them sum to the
        /// request's Data.Count.
        /// </summary>
        [JsonPropertyName("inserted")]
        public int Inserted { get; set; }

        [JsonPropertyName("skipped")]
        public int Skipped { get; set; }

        /// <summary>
        /// The trial fields are ints that stay 0 unless set. Nothing here computes TrialRemaining
        /// from TrialLimit and TrialUsed.
        /// </summary>
        [JsonPropertyName("trial_limit")]
        public int TrialLimit { get; set; }

        [JsonPropertyName("trial_used")]
        public int TrialUsed { get; set; }

        [JsonPropertyName("trial_remaining")]
        public int TrialRemaining { get; set; }
    }

    /// <summary>
    /// Stocktake backup save response.
    /// </summary>
    public class StocktakeBackupSaveResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        [JsonPropertyName("item_count")]
        public int ItemCount { get; set; }

        /// <summary>
        /// Nullable, so a reply can leave the save time out.
        /// </summary>
        [JsonPropertyName("saved_utc")]
        public DateTime? SavedUtc { get; set; }
    }

    /// <summary>
    /// Stocktake backup list response, newest first.
    /// </summary>
    public class StocktakeBackupListResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("items")]
        public List<StocktakeBackupListItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Stocktake backup list item.
    /// </summary>
    public class StocktakeBackupListItem
    {
        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        /// <summary>
        /// A long, so file sizes beyond the int range still fit.
        /// </summary>
        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so every listed item carries a time, which is DateTime.MinValue
        /// if it was never set.
        /// </summary>
        [JsonPropertyName("last_write_utc")]
        public DateTime LastWriteUtc { get; set; }
    }

    /// <summary>
    /// Stocktake backup get response; Data is the saved backup request.
    /// </summary>
    public class StocktakeBackupGetResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        /// <summary>
        /// Nullable, so a reply without a backup can leave it out. Otherwise it holds the full
        /// backup request, including its lines.
        /// </summary>
        [JsonPropertyName("data")]
        public StocktakeBackupRequest? Data { get; set; }
    }
}
