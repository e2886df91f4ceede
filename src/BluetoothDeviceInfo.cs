/*
 * Holds the mutable state of one Bluetooth device, such as its identifiers, connection, pairing,
 * battery, signal and service UUIDs, and stamps each change with the current Japan time. A single
 * Japan time zone is resolved once per process, falling back to the local zone. GetJapanNow uses
 * it for every timestamp, and BluetoothDeviceCache uses that time for pruning. The update methods
 * change one value and refresh LastUpdatedTime. CreateDeepCopy gives the cache independent
 * snapshots.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイス情報を管理するクラス
    /// </summary>

    public class BluetoothDeviceInfo
    {
        /// <summary>
        /// 日本時間のタイムゾーンを初期化
        /// </summary>
        /// <returns>日本時間のタイムゾーン情報</returns>
        private static TimeZoneInfo InitializeJapanTimeZone()
        {
            try
            {
                // "Tokyo Standard Time" is a Windows time-zone ID.
                return TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
            }
            catch (Exception ex)
            {
                // If the lookup throws, GetJapanNow returns local time from then on, and
                // timestamps are no longer Japan time.
                Debug.WriteLine("日本時間タイムゾーンの取得に失敗しました。\r\n" + ex.ToString());
                // フォールバック: ローカルタイムゾーンを使用
                return TimeZoneInfo.Local;
            }
        }

        /// <summary>
        /// 現在の日本時間を取得
        /// </summary>
        /// <returns>現在の日本時間</returns>
        public static DateTime GetJapanNow()
        {
            // UTC時間を取得してJSTに変換
            DateTime utcNow = DateTime.UtcNow;
            // A fixed UTC+9 zone turns 03:00 UTC into 12:00.
            DateTime jstNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, _japanTimeZone);

            // DateTimeKind.Unspecifiedとして明示的に指定（JST時刻であることを明確化）
            return DateTime.SpecifyKind(jstNow, DateTimeKind.Unspecified);
        }
        /// <summary>
        /// デバイスアドレス文字列から数値を抽出して格納するプロパティ
        /// </summary>
        public ulong? DeviceAddressNumeric { get; set; }

        /// <summary>
        /// デバイス情報ID
        /// </summary>
        public string DeviceInformationId { get; set; }

        /// <summary>
        /// Bluetooth LEデバイスID
        /// </summary>
        public string BluetoothLeDeviceId { get; set; }

        /// <summary>
        /// デバイス名称
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;

        /// <summary>
        /// デバイスアドレス
        /// </summary>
        public string DeviceAddress { get; set; } = string.Empty;

        /// <summary>
        /// デバイスID（一意識別子）
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>
        /// デバイスタイプ
        /// </summary>
        public BluetoothDeviceType DeviceType { get; set; }

        /// <summary>
        /// デバイスクラス
        /// </summary>
        public string DeviceClass { get; set; } = string.Empty;

        /// <summary>
        /// デバイスの接続状態
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// デバイスのペアリング状態
        /// </summary>
        public bool IsPaired { get; set; }

        /// <summary>
        /// バッテリー残量（パーセンテージ）
        /// </summary>
        public int? BatteryLevel { get; set; }

        /// <summary>
        /// 信号強度（RSSI）
        /// </summary>
        public int? SignalStrength { get; set; }

        /// <summary>
        /// 最終接続時間
        /// </summary>
        public DateTime? LastConnectedTime { get; set; }

        /// <summary>
        /// 最終切断時間
        /// </summary>
        public DateTime? LastDisconnectedTime { get; set; }

        /// <summary>
        /// 最終更新時間
        /// </summary>
        public DateTime LastUpdatedTime { get; set; }

        /// <summary>
        /// メーカー名
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// サービスUUIDリスト
        /// </summary>
        public List<string> ServiceUuids { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BluetoothDeviceInfo()
        {
            // ServiceUuids is never null after construction, so callers can add to it at once.
            ServiceUuids = new List<string>();
            // A new record starts as "just updated", so RemoveOldDevices will not prune it until
            // it ages.
            LastUpdatedTime = GetJapanNow();
            DeviceType = BluetoothDeviceType.Unknown;
        }

        /// <summary>
        /// BluetoothDeviceInfoの深いコピーを返す。
        /// </summary>
        /// <returns>コピーされたBluetoothDeviceInfo</returns>
        public BluetoothDeviceInfo CreateDeepCopy()
        {
            // ServiceUuidsリストの深いコピー
            List<string> serviceUuidsCopy = new List<string>();
            // A null list on the source becomes an empty list on the copy.
            if (this.ServiceUuids != null)
            {
                foreach (string service in this.ServiceUuids)
                {
                    // Strings are immutable, so copying the references gives an independent list.
                    serviceUuidsCopy.Add(service);
                }
            }

            // 新しいインスタンスを作成
            return new BluetoothDeviceInfo
            {
                DeviceName = this.DeviceName,
                DeviceAddress = this.DeviceAddress,
                DeviceAddressNumeric = this.DeviceAddressNumeric,
                DeviceId = this.DeviceId,
                DeviceInformationId = this.DeviceInformationId,
                BluetoothLeDeviceId = this.BluetoothLeDeviceId,
                DeviceType = this.DeviceType,
                DeviceClass = this.DeviceClass,
                IsConnected = this.IsConnected,
                IsPaired = this.IsPaired,
                BatteryLevel = this.BatteryLevel,
                SignalStrength = this.SignalStrength,
                LastConnectedTime = this.LastConnectedTime,
                LastDisconnectedTime = this.LastDisconnectedTime,
                LastUpdatedTime = this.LastUpdatedTime,
                Manufacturer = this.Manufacturer,

                ServiceUuids = serviceUuidsCopy
            };
        }

        /// <summary>
        /// バッテリー残量を更新
        /// </summary>
        /// <param name="batteryLevel">バッテリー残量（0-100）</param>
        public void UpdateBatteryLevel(int batteryLevel)
        {
            // The range is inclusive: 0 and 100 are stored, while -1 and 101 are ignored without
            // any change to the timestamp.
            if (batteryLevel >= 0 && batteryLevel <= 100)
            {
                this.BatteryLevel = batteryLevel;
                this.LastUpdatedTime = BluetoothDeviceInfo.GetJapanNow();
            }
        }

        /// <summary>
        /// 接続状態を更新
        /// </summary>
        /// <param name="isConnected">接続状態</param>
        public void UpdateConnectionState(bool isConnected)
        {
            // Each call restamps the timestamps even when the state is unchanged. The three
            // GetJapanNow calls can differ slightly.
            this.IsConnected = isConnected;
            this.LastUpdatedTime = BluetoothDeviceInfo.GetJapanNow();

            if (isConnected)
            {
                this.LastConnectedTime = BluetoothDeviceInfo.GetJapanNow();
            }
            else
            {
                this.LastDisconnectedTime = BluetoothDeviceInfo.GetJapanNow();
            }
        }

        /// <summary>
        /// 信号強度を更新
        /// </summary>
        /// <param name="rssi">RSSI値</param>
        public void UpdateSignalStrength(int rssi)
        {
            // No range check is applied to the RSSI value, unlike the battery level.
            this.SignalStrength = rssi;
            this.LastUpdatedTime = BluetoothDeviceInfo.GetJapanNow();
        }

        /// <summary>
        /// デバイス情報の文字列表現
        /// </summary>
        /// <returns>デバイス情報の文字列</returns>
        public override string ToString()
        {
            // An empty name and address render as " () - 切断".
            string connectionStatus = this.IsConnected ? "接続中" : "切断";
            return $"{this.DeviceName} ({this.DeviceAddress}) - {connectionStatus}";
        }
        #region private メンバー変数
        //-------------------------------------------------------------------------
        // private メンバー変数
        //-------------------------------------------------------------------------
        /// <summary>
        /// 日本時間のタイムゾーン
        /// 日本時間のタイムゾーン情報
        /// </summary>
        private static readonly TimeZoneInfo _japanTimeZone = InitializeJapanTimeZone();

        #endregion
    }
}
