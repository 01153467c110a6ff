/*
 * Declares fixed-layout value types that describe flat blocks of data read and written by byte
 * position, plus small enums for choosing device and light kinds. Every struct uses sequential
 * layout with one-byte packing, so its bytes follow the field declaration order with no padding.
 * The numeric structs hold only doubles, and the two text structs each hold a single inline
 * 256-character buffer. No methods or shared state are declared, so each struct's meaning rests
 * entirely on its field order and count.
 */
using System.Runtime.InteropServices;

namespace BridaNo
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Aircraft_Data_Struct
    {
        /// <summary>
        /// Marshalled as an inline fixed buffer of 256 characters rather than as a pointer, so the
        /// struct has a constant size. A longer string is cut to 255 characters plus the
        /// terminating null when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string title;
    }

    /// <summary>
    /// Twelve doubles at 8 bytes each make a 96-byte block. Field order sets the offset each value
    /// is read from, so inserting or moving a field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct B737_Light_Struct
    {
        public double landing_l;
        public double landing_r;
        public double position;
        public double apu;
        public double runway_l;
        public double runway_r;
        public double taxi;
        public double logo;
        public double beacon;
        public double wing;
        public double wheelwell;
        public double brightness;
    }

    /// <summary>
    /// Holds the same twelve names as B737_Light_Struct but in a different order: runway comes
    /// before taxi, apu after taxi, and position after logo. The two can't be overlaid in memory,
    /// so values must be copied field by field by name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct B737_PMDG_Light_Struct
    {
        public double landing_l;
        public double landing_r;
        public double runway_l;
        public double runway_r;
        public double taxi;
        public double apu;
        public double logo;
        public double position;
        public double beacon;
        public double wing;
        public double wheelwell;
        public double brightness;
    }

    /// <summary>
    /// Explicit numbers keep each member's value stable if the members are reordered. None is 0,
    /// which is also the value a default-initialized field of this type holds.
    /// </summary>
    public enum C919LightKind
    {
        None = 0,
        Direct = 1,
        Position = 2,
        Apu = 3,
    }

    /// <summary>
    /// 19 doubles make a 152-byte block, with brightness last at offset 144. Adding a field
    /// anywhere but the end moves every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct C919_Light_Struct
    {
        public double landing_l;
        public double landing_r;
        public double landing_c;
        public double taxi;
        public double logo;
        public double nav;
        public double wing;
        public double runway;
        public double belt;
        public double no_smkg;
        public double beacon;
        public double strobe;
        public double apu_master;
        public double apu_start;
        public double fuel_l;
        public double fuel_r;
        public double eng_l;
        public double eng_r;
        public double brightness;
    }

    /// <summary>
    /// 17 doubles make a 136-byte block. Unlike FBW_Data_Struct, it has gear and door position
    /// fields per side and no down or unlock fields, so the two layouts differ in content as well
    /// as size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FBW_A380_Data_Struct
    {
        public double antiskid_active;
        public double terr_on_nd_capt;
        public double terr_on_nd_fo;
        public double sim_on_ground;
        public double autobrake_mode;
        public double autobrake_armed_mode;
        public double autobrake_decel_light;
        public double gear_center_position;
        public double gear_left_position;
        public double gear_right_position;
        public double door_center_position;
        public double door_left_position;
        public double door_right_position;
        public double lg_red_arrow_fwc1;
        public double lg_red_arrow_fwc2;
        public double intlt_ann;
        public double ped_backlight;
    }

    /// <summary>
    /// 18 doubles make a 144-byte block. Nothing maps fields by name, so the declared order must
    /// match the order of the incoming data exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FBW_Data_Struct
    {
        public double antiskid_active;
        public double brake_fan_on;
        public double brakes_hot;
        public double autobrake_armed_mode;
        public double autobrake_decel_light;
        public double gear_handle_position;
        public double terr_on_nd_capt;
        public double terr_on_nd_fo;
        public double down_nose;
        public double down_left;
        public double down_right;
        public double unlk_nose;
        public double unlk_left;
        public double unlk_right;
        public double lg_red_arrow_fwc1;
        public double lg_red_arrow_fwc2;
        public double intlt_ann;
        public double ped_backlight;
    }

    /// <summary>
    /// 56 doubles make a 448-byte block, the largest one here. With this many fields, an insertion
    /// near the top shifts dozens of offsets, so new fields belong at the end.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FCU_Data_Struct
    {
        public double speed;
        public double heading;
        public double altitude;
        public double vs;
        public double i_ap1;
        public double i_ap2;
        public double i_appr;
        public double i_athr;
        public double i_exped;
        public double i_loc;
        public double i_hdg_managed;
        public double i_hdg_vs_mode;
        public double i_alt_managed;
        public double i_trk_fpa_mode;
        public double i_mach_mode;
        public double i_spd_managed;
        public double i_spd_mode;
        public double s_alt_scale;
        public double b_spd_dashed;
        public double b_hdg_dashed;
        public double b_vs_dashed;
        public double i_oh_pneumatic_eng1_anti_ice_l;
        public double i_oh_pneumatic_eng1_anti_ice_u;
        public double i_oh_pneumatic_eng2_anti_ice_l;
        public double i_oh_pneumatic_eng2_anti_ice_u;
        public double i_oh_pneumatic_wing_anti_ice_l;
        public double i_oh_pneumatic_wing_anti_ice_u;
        public double i_oh_probe_heat_l;
        public double i_oh_probe_heat_u;
        public double i_oh_pneumatic_press_mode_l;
        public double i_oh_pneumatic_press_mode_u;
        public double i_oh_pneumatic_ditching_l;
        public double i_oh_elec_apu_master_l;
        public double i_oh_elec_apu_master_u;
        public double i_oh_elec_apu_start_l;
        public double i_oh_elec_apu_start_u;
        public double i_oh_int_lt_emer_off;
        public double n_oh_lighting_ovd;
        public double i_mip_gear_1_u;
        public double i_mip_gear_1_l;
        public double i_mip_gear_2_u;
        public double i_mip_gear_2_l;
        public double i_mip_gear_3_u;
        public double i_mip_gear_3_l;
        public double i_mip_gear_red;
        public double i_mip_brake_fan_u;
        public double i_mip_brake_fan_l;
        public double i_mip_autobrake_lo_u;
        public double i_mip_autobrake_lo_l;
        public double i_mip_autobrake_med_u;
        public double i_mip_autobrake_med_l;
        public double i_mip_autobrake_max_u;
        public double i_mip_autobrake_max_l;
        public double i_mip_gpws_terrain_on_nd_capt_l;
        public double i_mip_gpws_terrain_on_nd_fo_l;
        public double n_ped_lighting_pedestal;
    }

    /// <summary>
    /// 17 doubles make 136 bytes, the same size as FBW_A380_Data_Struct but with different fields.
    /// Matching sizes therefore say nothing about whether one block can be read as the other.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Fallback_Gear_Struct
    {
        public double gear1;
        public double gear2;
        public double gear3;
        public double gear1_unlk;
        public double gear2_unlk;
        public double gear3_unlk;
        public double terr_on_capt;
        public double terr_on_fo;
        public double autobrake_low_decel;
        public double autobrake_med_decel;
        public double autobrake_hi_decel;
        public double brake_fan_on;
        public double brakes_hot;
        public double gear_down_arrow;
        public double ped_backlight;
        public double autobrake_level;
        public double annlt_switch;
    }

    /// <summary>
    /// Values are explicit, so TcaQEng, at 0, is also the default of an uninitialized field.
    /// </summary>
    public enum FlightDeviceKind
    {
        TcaQEng = 0,
        WinCtrlThrottle = 1,
    }

    /// <summary>
    /// A320_402VU is 0 and therefore the default value of an uninitialized field of this type.
    /// </summary>
    public enum HwDeviceType
    {
        A320_402VU = 0,
        B737_LightOverhead = 1,
    }

    /// <summary>
    /// Three doubles make 24 bytes. These three fields share their names and order with the start
    /// of PMDG_Data_Struct, which adds three more.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IFly_Data_Struct
    {
        public double autobrake_sw_val;
        public double eng1_start_sw_val;
        public double eng2_start_sw_val;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PMDG_Data_Struct
    {
        public double autobrake_sw_val;
        public double eng1_start_sw_val;
        public double eng2_start_sw_val;
        public double ign_sel_sw_val;
        public double eng1_lever_val;
        public double eng2_lever_val;
    }

    /// <summary>
    /// Has the same single-field shape as Aircraft_Data_Struct: one inline 256-character buffer. A
    /// code string longer than 255 characters is truncated when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RPN_Command_Struct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string rpnCode;
    }
}
