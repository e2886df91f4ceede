/*
 * Keeps a thread-safe, in-memory index of Bluetooth device records keyed by DeviceId, with JSON
 * save and load. Every read and write of the dictionary goes through one lock object. Incoming
 * records are either stored as given or merged field by field into the existing record. Readers
 * get either new lists of the live cached instances or deep copies. Age-based pruning compares
 * each record's LastUpdatedTime with the current Japan time from BluetoothDeviceInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace BluetoothConnect
{
    /// <summary>
    /// Bluetoothデバイス情報のキャッシュ管理クラス
    /// </summary>
    public class BluetoothDeviceCache
    {
        /// <summary>
        /// Keys are DeviceId values and are never null or empty, because every writer rejects
        /// those. Values are mutable and may be shared with callers.
        /// </summary>
        private readonly Dictionary<string, BluetoothDeviceInfo> _deviceCache;
        /// <summary>
        /// A private lock object, so outside code cannot take the same lock and block the cache.
        /// </summary>
        private readonly object _lockObject;

        /// <summary>
        /// キャッシュの初期化
        /// </summary>
        public BluetoothDeviceCache()
        {
            _deviceCache = new Dictionary<string, BluetoothDeviceInfo>();
            _lockObject = new object();
        }

        /// <summary>
        /// デバイス情報を追加または更新
        /// </summary>
        /// <param name="deviceInfo">デバイス情報</param>
        public void AddOrUpdateDevice(BluetoothDeviceInfo deviceInfo)
        {
            // A null record or one without an ID is dropped silently, because it has no key to be
            // stored under.
            if (deviceInfo == null || string.IsNullOrEmpty(deviceInfo.DeviceId))
            {
                return;
            }

            lock (_lockObject)
            {
                // An existing entry is updated in place, so references already handed out by
                // GetDevice or GetAllDevices see the new values.
                if (_deviceCache.ContainsKey(deviceInfo.DeviceId))
                {
                    // Battery is kept when the incoming record has none. For example, a stored 80
                    // stays 80 if the new record's BatteryLevel is null.
                    BluetoothDeviceInfo existingDevice = _deviceCache[deviceInfo.DeviceId];
                    // 既存デバイスを段階的に更新（バッテリー情報は有効な値のみ保持）
                    if (deviceInfo.BatteryLevel.HasValue)
                    {
                        existingDevice.BatteryLevel = deviceInfo.BatteryLevel;
                    }
                    // This also restamps LastUpdatedTime and sets LastConnectedTime or
                    // LastDisconnectedTime, even if the state did not change.
                    existingDevice.UpdateConnectionState(deviceInfo.IsConnected);
                    // Name, address and the fields below are overwritten unconditionally, so an
                    // empty incoming name replaces a known one.
                    existingDevice.DeviceName = deviceInfo.DeviceName;
                    existingDevice.DeviceAddress = deviceInfo.DeviceAddress;

                    existingDevice.DeviceType = deviceInfo.DeviceType;
                    existingDevice.DeviceClass = deviceInfo.DeviceClass;
                    existingDevice.IsPaired = deviceInfo.IsPaired;
                    existingDevice.SignalStrength = deviceInfo.SignalStrength;
                    existingDevice.Manufacturer = deviceInfo.Manufacturer;
                    // A null or empty UUID list leaves the stored list in place. A non-empty one
                    // replaces the reference rather than merging entries.
                    if (deviceInfo.ServiceUuids != null && deviceInfo.ServiceUuids.Count > 0)
                    {
                        existingDevice.ServiceUuids = deviceInfo.ServiceUuids;
                    }
                }
                else
                {
                    // A new ID stores the caller's own instance, so later changes the caller makes
                    // to that object show up in the cache.
                    _deviceCache[deviceInfo.DeviceId] = deviceInfo;
                }
            }
        }

        /// <summary>
        /// デバイスIDでデバイス情報を取得
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <returns>デバイス情報</returns>
        public BluetoothDeviceInfo GetDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return null;
            }

            lock (_lockObject)
            {
                // Returns the live cached instance, not a copy, or null when the ID is unknown.
                return _deviceCache.TryGetValue(deviceId, out BluetoothDeviceInfo device) ? device : null;
            }
        }

        /// <summary>
        /// デバイスの接続状態を更新
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="isConnected">接続状態</param>
        public void UpdateConnectionState(string deviceId, bool isConnected)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return;
            }

            lock (_lockObject)
            {
                // Unknown IDs are ignored; this method never creates an entry.
                if (_deviceCache.TryGetValue(deviceId, out BluetoothDeviceInfo device))
                {
                    device.UpdateConnectionState(isConnected);
                }
            }
        }

        /// <summary>
        /// デバイスのバッテリー情報を更新
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="batteryLevel">バッテリーレベル</param>
        public void UpdateBatteryLevel(string deviceId, int batteryLevel)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return;
            }

            lock (_lockObject)
            {
                if (_deviceCache.TryGetValue(deviceId, out BluetoothDeviceInfo device))
                {
                    // Levels outside 0–100 are rejected inside UpdateBatteryLevel, leaving both
                    // the battery value and the timestamp unchanged.
                    device.UpdateBatteryLevel(batteryLevel);
                }
            }
        }

        /// <summary>
        /// 接続中のデバイス一覧を取得
        /// </summary>
        /// <returns>接続中のデバイス一覧</returns>
        public List<BluetoothDeviceInfo> GetConnectedDevices()
        {
            lock (_lockObject)
            {
                // The list is new, but its elements are the cached instances themselves.
                return _deviceCache.Values.Where(device => device.IsConnected).ToList();
            }
        }

        /// <summary>
        /// 全デバイス情報を取得
        /// </summary>
        /// <returns>全デバイス情報</returns>
        public List<BluetoothDeviceInfo> GetAllDevices()
        {
            lock (_lockObject)
            {
                return _deviceCache.Values.ToList();
            }
        }

        /// <summary>
        /// Unlike GetAllDevices, each element is a copy made by CreateDeepCopy, so callers can read
        /// or change it without the lock. Null values are skipped.
        /// </summary>
        public List<BluetoothDeviceInfo> GetAllDevicesSnapshot()
        {
            lock (this._lockObject)
            {
                List<BluetoothDeviceInfo> snapshot = new List<BluetoothDeviceInfo>();
                foreach (var dev in this._deviceCache.Values)
                {
                    if (dev != null)
                        snapshot.Add(dev.CreateDeepCopy());
                }
                return snapshot;
            }
        }

        /// <summary>
        /// キャッシュに指定したデバイスが含まれているかを判定
        /// </summary>
        /// <param name="deviceId">デバイスID</param>
        /// <returns>キャッシュに存在する場合は true、それ以外は false</returns>
        public bool ContainsDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            lock (_lockObject)
            {
                return _deviceCache.ContainsKey(deviceId);
            }
        }

        /// <summary>
        /// キャッシュからデバイスを削除（指定時間より古いデバイスを削除）
        /// </summary>
        /// <param name="hours">削除する時間（時間単位）</param>
        public void RemoveOldDevices(int hours)
        {
            if (hours <= 0)
            {
                return;
            }

            // For hours = 24 at 12:00 today, the threshold is 12:00 yesterday. Only records
            // updated strictly before it are removed.
            DateTime threshold = BluetoothDeviceInfo.GetJapanNow().AddHours(-hours);

            lock (_lockObject)
            {
                // Keys are collected into a separate list first, so the removal loop below does
                // not run over the enumeration it modifies.
                List<string> keysToRemove = _deviceCache
                    .Where(kvp => kvp.Value.LastUpdatedTime < threshold)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (string key in keysToRemove)
                {
                    _deviceCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// キャッシュをクリア
        /// </summary>
        public void Clear()
        {
            lock (_lockObject)
            {
                _deviceCache.Clear();
            }
        }

        /// <summary>
        /// キャッシュ内のデバイス数を取得
        /// </summary>
        /// <returns>デバイス数</returns>
        public int Count
        {
            get
            {
                lock (_lockObject)
                {
                    return _deviceCache.Count;
                }
            }
        }

        /// <summary>
        /// A blank path writes nothing. Deep copies of the devices are taken under the lock and
        /// serialized later on a worker thread, so updates made meanwhile do not reach the file.
        /// </summary>
        public Task SaveAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return Task.CompletedTask;

            // The snapshot is taken synchronously, before the task starts, so the file reflects
            // the cache at call time.
            List<BluetoothDeviceInfo> devices = GetAllDevicesSnapshot();

            return Task.Run(() =>
            {
                string json = JsonSerializer.Serialize(devices, new JsonSerializerOptions { WriteIndented = true });
                // A bare file name has no directory part, so the file is written relative to the
                // current working directory.
                string? dir = System.IO.Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                // An existing file is overwritten. I/O and serialization exceptions surface
                // through the returned task.
                System.IO.File.WriteAllText(filePath, json);
            });
        }

        public Task LoadAsync(string filePath)
        {
            // A blank path or a missing file leaves the cache unchanged and completes at once.
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
            {
                return Task.CompletedTask;
            }

            return Task.Run(() =>
            {
                string json = System.IO.File.ReadAllText(filePath);
                // A JSON literal null deserializes to null and is ignored. Malformed JSON throws
                // inside the task.
                List<BluetoothDeviceInfo>? devices = JsonSerializer.Deserialize<List<BluetoothDeviceInfo>>(json);
                if (devices == null) return;

                lock (this._lockObject)
                {
                    foreach (BluetoothDeviceInfo dev in devices)
                    {
                        if (!string.IsNullOrEmpty(dev.DeviceId))
                        {
                            // Loaded records replace cached entries with the same ID without
                            // merging. Entries absent from the file stay. If the file repeats an
                            // ID, the last one wins.
                            this._deviceCache[dev.DeviceId] = dev;
                        }
                    }
                }
            });
        }
    }
}
