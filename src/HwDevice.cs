using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BridaNo
{
    // 硬件设备（一个 COM 口对应一个设备实例）
    public sealed class HwDevice
    {
        public HwDeviceType Type; // 类型
        public string DeviceName = "未知设备"; // 设备名称
        public string FirmwareVersion = "未知"; // 固件版本
        public string ComPort = ""; // COM 端口号，如 "COM3"
        public System.IO.Ports.SerialPort Port; // 打开后的串口对象
        public bool IsConnected; // 是否已连接
        public readonly Dictionary<string, bool> StateCache = new(); // 开关状态本地缓存
        /// <summary>
        /// Writes from different threads must hold this lock so their bytes do not interleave on
        /// the port.
        /// </summary>
        public readonly object WriteLock = new(); // 串口写互斥锁
        /// <summary>
        /// This is volatile because it is read and written across threads without a lock.
        /// </summary>
        public volatile bool ReadThreadRunning; // 读线程是否正在运行
        /// <summary>
        /// This is set on a deliberate disconnect so a read loop can tell it apart from a port
        /// failure.
        /// </summary>
        public volatile bool StopRequested; // 主动断开标志
        public B737LightRuntime Light = new(); // B737 灯光运行态
    }
}
