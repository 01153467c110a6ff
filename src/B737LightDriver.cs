using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace BridaNo
{
    // 机型开关定义；字段按机型取用，其余留空。
    public sealed class B737LightSwitchDef
    {
        public string Name;            // 人类可读名
        public string Var;             // 开关变量名
        public string PinLow, PinHigh; // 端点引脚
        public bool IsThreeWay;        // true=三档（Low/Mid/High），false=二态（OFF/ON）
        public int CmdUp, CmdDown;
        /// <summary>
        /// Two-way switches leave ValMid unused.
        /// </summary>
        public int ValLow, ValMid, ValHigh; // 各档位对应值（二态只用 Low/High）
        public string TriggerVar;      // 触发变量
        public int PmdgSwitchId;       // PMDG 开关 ID
        public string PmdgVar;         // PMDG 变量名
        public int PmdgValLow, PmdgValMid, PmdgValHigh; // PMDG 各档位值（二态只用 Low/High）
        public string PmdgWriteVar;    // 写给 PMDG 的变量名
        public C919LightKind C919Kind;
        public string C919Var;  // C919 变量名
        public int C919ValLow;  // C919 低档值
        public int C919ValHigh; // C919 高档值
        /// <summary>
        /// Even when this skips the mid position, the low and high positions still write their
        /// values.
        /// </summary>
        public bool C919SkipMid;  // 为 true 时中档不写 C919Var
    }

    // 开关动态状态
    public sealed class B737LightSwitchState
    {
        public B737LightSwitchDef Def;
        /// <summary>
        /// Cancel this before starting a new step so that two steps never run against the same
        /// switch.
        /// </summary>
        public CancellationTokenSource StepCts; // 当前步进取消句柄
        /// <summary>
        /// -2 is used instead of -1 so that the first reading always differs from it, even an
        /// unknown one.
        /// </summary>
        public int LastLevel = -2;              // 上次档位（-2 为初值）
        public int PendingLevel = -1;           // 待确认档位
        public DateTime PendingSince = DateTime.MinValue;
        public int GameLevel = -1;              // 模拟器当前档位
        public DateTime LastReconcileAt = DateTime.MinValue; // 上次对齐时间
    }

    // 灯光运行态（设备级）
    public sealed class B737LightRuntime
    {
        public List<B737LightSwitchState> Switches = new(); // 开关动态状态
        /// <summary>
        /// A negative value means nothing has been applied yet, so the first real value always
        /// counts as a change.
        /// </summary>
        public double Brightness = -1;       // 亮度（-1 表示未生效）
        public int LastBacklightPwm = -1;    // 上次背光 PWM（-1 表示未生效）
        /// <summary>
        /// This stays false until the first alignment pass has completed.
        /// </summary>
        public bool Primed;                  // 是否已完成首次对齐
    }
}
