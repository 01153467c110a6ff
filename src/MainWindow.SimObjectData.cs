/*
 * Handles the data packets SimConnect sends for the user aircraft, and picks the handling by
 * request ID. The title reply works out the aircraft and sets aircraftMode. In most modes it then
 * adds that mode's data definitions, registers the matching struct and subscribes per visual
 * frame. It signals aircraftCheckEvent, or, when the title has changed, starts a disconnect
 * instead. Per-frame replies are ignored unless aircraftMode matches the request. They are then
 * either copied into game_ fields, or packed into the bytes game_mipA, game_mipB, game_ohA and
 * game_ohB and sent through the SyncOutput methods when hardware testing and device sleep are both
 * off.
 */
using System;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI.Xaml;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Runs once for each SIMCONNECT_RECV_SIMOBJECT_DATA message. Each case casts dwData[0] to
        /// the struct registered for the definition behind its own request, so a case and its
        /// RegisterStruct call must name the same struct type.
        /// </summary>
        private void Simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // 注册一个 FLOAT64 类型的数据项
            void Define(DATA_DEFINITIONS definition, string datumName, string unitsName = "Number")
            {
                // Each call adds one item to the end of the definition. RegisterStruct fills
                // struct fields in the order the items were added, so each branch's Define calls
                // must match its struct's fields in number and order. Epsilon 0 and
                // SIMCONNECT_UNUSED as datum ID are passed for every item.
                simconnect.AddToDataDefinition(definition, datumName, unitsName,
                    SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }

            // 按帧订阅用户飞机的数据
            void RequestEveryFrame(DATA_REQUESTS request, DATA_DEFINITIONS definition)
            {
                // VISUAL_FRAME with the DEFAULT flag sends the values every rendered frame,
                // whether or not they changed, with origin, interval and limit all zero. The timed
                // blinking in the A380 path depends on this steady stream of replies.
                simconnect.RequestDataOnSimObject(request, definition, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0u, 0u, 0u);
            }

            // The cases compare dwRequestID against the DATA_REQUESTS values that the requests
            // were made with.
            switch (data.dwRequestID)
            {
                case (uint)DATA_REQUESTS.REQ_AIRCRAFT_TITLE:
                {
                    // The cast works only because the title request's replies are marshalled into
                    // Aircraft_Data_Struct.
                    var aircraft = (Aircraft_Data_Struct)data.dwData[0];
                    // Only this lower-cased copy is used for substring matching; lastAircraftTitle
                    // keeps the original case, so the repeat check below is case-sensitive.
                    string title = aircraft.title.ToLower();

                    // A repeated, non-empty title means the same aircraft. The code only releases
                    // aircraftCheckEvent and leaves the existing definitions and subscriptions as
                    // they are. An empty lastAircraftTitle falls through, so a first reply is
                    // never treated as a repeat.
                    if (lastAircraftTitle == aircraft.title && !string.IsNullOrEmpty(lastAircraftTitle))
                    {
                        aircraftCheckEvent.Set();
                        return;
                    }

                    // A change counts only when an earlier title was stored. For example, last "A"
                    // and now "B" gives true, but last "" and now "B" gives false and goes on to
                    // mode setup.
                    bool aircraftChanged = !string.IsNullOrEmpty(lastAircraftTitle);
                    lastAircraftTitle = aircraft.title;
                    AddLog("当前机型: " + aircraft.title);

                    if (aircraftChanged)
                    {
                        AddLog("机型已变更，正在重连...");
                        ShowSystemToast("机型已变更", "正在重连...");
                        // The stored title is cleared again after being logged. After the
                        // reconnect, the next title reply is then handled as a first detection,
                        // not as another change. The event is set before HandleSimDisconnect runs.
                        lastAircraftTitle = "";
                        aircraftCheckEvent.Set();
                        HandleSimDisconnect("机型变更");
                        return;
                    }

                    // The first match wins, and the tests run on substrings of the lower-cased
                    // title. Fenix mode adds no definitions and makes no requests in this method.
                    if (title.Contains("fenix") || title.Contains("fnx"))
                    {
                        aircraftMode = AircraftMode.Fenix;
                        AddLog("Fenix A320 模式");
                    }
                    else if (title.Contains("a380") || title.Contains("pride"))
                    {
                        // The "a380"/"pride" test runs before IsFlyByWireAircraft, so such a title
                        // always takes this branch. This branch and the A320 one below share
                        // DEF_FBW_DATA and REQ_FBW_DATA but use different item lists and structs;
                        // the REQ_FBW_DATA case picks the struct by aircraftMode.
                        aircraftMode = AircraftMode.FlyByWireA380;
                        AddLog("FlyByWire A380X 模式");
                        SetupFlyByWireEvents();

                        // These items, in this order, fill FBW_A380_Data_Struct. Gear and door
                        // positions are read in Percent, and the two EFIS overlay values are what
                        // the handler reads as terrain state.
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "ANTISKID BRAKES ACTIVE", "Bool");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A380X_EFIS_L_ACTIVE_OVERLAY");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A380X_EFIS_R_ACTIVE_OVERLAY");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "SIM ON GROUND", "Bool");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_AUTOBRAKES_SELECTED_MODE");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_AUTOBRAKES_ARMED_MODE");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_AUTOBRAKES_DECEL_LIGHT");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_GEAR_CENTER_POSITION", "Percent");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_GEAR_LEFT_POSITION", "Percent");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_GEAR_RIGHT_POSITION", "Percent");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_GEAR_DOOR_CENTER_POSITION", "Percent");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_GEAR_DOOR_LEFT_POSITION", "Percent");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_GEAR_DOOR_RIGHT_POSITION", "Percent");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_FWC_1_LG_RED_ARROW");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_FWC_2_LG_RED_ARROW");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A380X_OVHD_INTLT_ANN");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "LIGHT POTENTIOMETER:85", "Percent");
                        // Because the struct is registered before the request is made, every reply
                        // for this definition is delivered already marshalled as
                        // FBW_A380_Data_Struct.
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, FBW_A380_Data_Struct>(DATA_DEFINITIONS.DEF_FBW_DATA);
                        RequestEveryFrame(DATA_REQUESTS.REQ_FBW_DATA, DATA_DEFINITIONS.DEF_FBW_DATA);
                    }
                    else if (IsFlyByWireAircraft(title))
                    {
                        // Reached only when the title has neither "a380" nor "pride" and
                        // IsFlyByWireAircraft accepts it.
                        aircraftMode = AircraftMode.FlyByWire;
                        AddLog("FlyByWire A320 模式");
                        SetupFlyByWireEvents();

                        // This list fills FBW_Data_Struct. Unlike the A380 list, it reads brake
                        // fan, hot brakes, gear handle and LGCIU downlocked and unlocked flags
                        // instead of gear and door positions.
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "ANTISKID BRAKES ACTIVE", "Bool");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_BRAKE_FAN_BTN_PRESSED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_BRAKES_HOT");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_AUTOBRAKES_ARMED_MODE");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_AUTOBRAKES_DECEL_LIGHT");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "GEAR HANDLE POSITION", "Bool");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_EGPWC_ND_L_TERRAIN_ACTIVE");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_EGPWC_ND_R_TERRAIN_ACTIVE");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_LGCIU_1_NOSE_GEAR_DOWNLOCKED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_LGCIU_1_LEFT_GEAR_DOWNLOCKED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_LGCIU_1_RIGHT_GEAR_DOWNLOCKED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_LGCIU_1_NOSE_GEAR_UNLOCKED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_LGCIU_1_LEFT_GEAR_UNLOCKED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_LGCIU_1_RIGHT_GEAR_UNLOCKED");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_FWC_1_LG_RED_ARROW");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_FWC_2_LG_RED_ARROW");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "L:A32NX_OVHD_INTLT_ANN");
                        Define(DATA_DEFINITIONS.DEF_FBW_DATA, "LIGHT POTENTIOMETER:85", "Percent");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, FBW_Data_Struct>(DATA_DEFINITIONS.DEF_FBW_DATA);
                        RequestEveryFrame(DATA_REQUESTS.REQ_FBW_DATA, DATA_DEFINITIONS.DEF_FBW_DATA);
                    }
                    else if (IsIFly737Max(title))
                    {
                        // Sets up two subscriptions. REQ_IFLY_DATA reads switch positions, which
                        // are rounded into game_ifly_ fields. REQ_B737_LIGHT reads light switch
                        // values, which are copied raw into game_b737_ fields.
                        aircraftMode = AircraftMode.IFly737Max;
                        AddLog("iFly 737MAX 模式");
                        ResetTca737KnobState();

                        Define(DATA_DEFINITIONS.DEF_IFLY_DATA, "L:VC_AUTOBRAKE_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_IFLY_DATA, "L:VC_ENGINE_1_START_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_IFLY_DATA, "L:VC_ENGINE_2_START_SW_VAL");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, IFly_Data_Struct>(DATA_DEFINITIONS.DEF_IFLY_DATA);
                        RequestEveryFrame(DATA_REQUESTS.REQ_IFLY_DATA, DATA_DEFINITIONS.DEF_IFLY_DATA);

                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Landing_Light_1_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Landing_Light_2_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Position_Light_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_APU_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Runway_Turnoff_Light_L_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Runway_Turnoff_Light_R_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Taxi_Light_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Logo_Light_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Beacon_Light_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Wing_Light_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_Wheel_Well_Light_SW_VAL");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT, "L:VC_ELEC_SCREEN_BRIGHT_VAL");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, B737_Light_Struct>(DATA_DEFINITIONS.DEF_B737_LIGHT);
                        RequestEveryFrame(DATA_REQUESTS.REQ_B737_LIGHT, DATA_DEFINITIONS.DEF_B737_LIGHT);

                        // The iFly, C919 and PMDG branches all make these three calls, each after
                        // its own subscriptions are requested.
                        InitB737LightSwitches();
                        ResetB737LightState();
                        StartB737InputLoop();
                    }
                    else if (IsC919(title))
                    {
                        // Everything here goes into one definition, DEF_C919_LIGHT, even the APU,
                        // fuel control and engine start switches. The REQ_C919_LIGHT case copies
                        // all of them unchanged into game_c919_ fields.
                        aircraftMode = AircraftMode.C919;
                        AddLog("C919 模式");
                        ResetTca737KnobState();

                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_L_LANDING_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_R_LANDING_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_C_LANDING_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_TAXI_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_LOGO_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_NAV_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_WING_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_RWY_TURNOFF_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_BELT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_NO_SMKG_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_BEACON_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_STROBE_LIGHT_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_APU_MASTER_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_APU_START_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_FUEL_L_FUEL_CONTROL_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_FUEL_R_FUEL_CONTROL_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_ENG_L_START_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_ENG_R_START_SW");
                        Define(DATA_DEFINITIONS.DEF_C919_LIGHT, "L:C919X_LT_OVHD_BACKLIT");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, C919_Light_Struct>(DATA_DEFINITIONS.DEF_C919_LIGHT);
                        RequestEveryFrame(DATA_REQUESTS.REQ_C919_LIGHT, DATA_DEFINITIONS.DEF_C919_LIGHT);

                        InitB737LightSwitches();
                        ResetB737LightState();
                        StartB737InputLoop();
                    }
                    else if (IsPMDG737(title))
                    {
                        aircraftMode = AircraftMode.PMDG737;
                        AddLog("PMDG 737 模式");
                        ResetTca737KnobState();
                        // Clearing the flag makes the first PMDG reply after each detection go to
                        // the log once.
                        pmdgDataLogged = false;

                        // These six items fill PMDG_Data_Struct in order. The REQ_PMDG_DATA case
                        // reads its fields as autobrake, two engine start, ignition select and two
                        // lever values, so this list must stay in step with that struct.
                        Define(DATA_DEFINITIONS.DEF_PMDG_DATA, "L:SWITCH_460_73X");
                        Define(DATA_DEFINITIONS.DEF_PMDG_DATA, "L:SWITCH_119_73X");
                        Define(DATA_DEFINITIONS.DEF_PMDG_DATA, "L:SWITCH_121_73X");
                        Define(DATA_DEFINITIONS.DEF_PMDG_DATA, "L:SWITCH_120_73X");
                        Define(DATA_DEFINITIONS.DEF_PMDG_DATA, "L:SWITCH_688_73X");
                        Define(DATA_DEFINITIONS.DEF_PMDG_DATA, "L:SWITCH_689_73X");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, PMDG_Data_Struct>(DATA_DEFINITIONS.DEF_PMDG_DATA);
                        RequestEveryFrame(DATA_REQUESTS.REQ_PMDG_DATA, DATA_DEFINITIONS.DEF_PMDG_DATA);

                        // This second PMDG definition goes with B737_PMDG_Light_Struct, and its
                        // values are copied raw into game_b737_pmdg_ fields.
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_113_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_114_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_115_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_116_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_117_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_118_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_122_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_123_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_124_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_125_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:SWITCH_126_73X");
                        Define(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG, "L:BL_OVERHEAD");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, B737_PMDG_Light_Struct>(DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG);
                        RequestEveryFrame(DATA_REQUESTS.REQ_B737_LIGHT_PMDG, DATA_DEFINITIONS.DEF_B737_LIGHT_PMDG);

                        InitB737LightSwitches();
                        ResetB737LightState();
                        StartB737InputLoop();
                    }
                    else
                    {
                        // Any title not matched by the tests above lands here. A fixed set of
                        // L:INI_ variables is read into Fallback_Gear_Struct, and its handler is
                        // the only one that sends all four output bytes.
                        aircraftMode = AircraftMode.IniFallback;
                        AddLog("INI 通用模式");

                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR1_POSITION");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR2_POSITION");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR3_POSITION");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR1_UNLK_LIGHT");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR2_UNLK_LIGHT");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR3_UNLK_LIGHT");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_TERR_ON_CAPT");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_TERR_ON_FO");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_AUTOBRAKE_LOW_DECEL");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_AUTOBRAKE_MED_DECEL");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_AUTOBRAKE_HI_DECEL");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_BRAKE_FAN_ON");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_BRAKES_HOT");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_GEAR_DOWN_ARROW_LIGHT");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_POTENTIOMETER_15");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_AUTOBRAKE_LEVEL");
                        Define(DATA_DEFINITIONS.DEF_FALLBACK_GEAR, "L:INI_ANNLT_SWITCH");
                        simconnect.RegisterStruct<SIMCONNECT_RECV_SIMOBJECT_DATA, Fallback_Gear_Struct>(DATA_DEFINITIONS.DEF_FALLBACK_GEAR);
                        RequestEveryFrame(DATA_REQUESTS.REQ_FALLBACK_GEAR, DATA_DEFINITIONS.DEF_FALLBACK_GEAR);
                    }

                    // Every mode setup path reaches this line, so aircraftCheckEvent is released
                    // only after the chosen definitions and requests have been issued.
                    aircraftCheckEvent.Set();
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_FALLBACK_GEAR:
                {
                    // Each per-frame case ignores a reply unless the current aircraftMode is the
                    // mode that subscribed to that request.
                    if (aircraftMode != AircraftMode.IniFallback)
                        return;

                    var gear = (Fallback_Gear_Struct)data.dwData[0];
                    // All four bytes start at zero and are rebuilt from scratch on every reply. In
                    // this mode overheadA and overheadB stay zero unless the light test below
                    // fills them.
                    byte mipA = 0;
                    byte mipB = 0;
                    byte overheadA = 0;
                    byte overheadB = 0;

                    // Positions count at 50 or above, and the other flags at 0.5 or above. For
                    // example, gear1 = 100 with gear1_unlk = 0 sets only mipB bit 64.
                    if (gear.gear1 >= 50d) mipB |= 64;
                    if (gear.gear2 >= 50d) mipB |= 16;
                    if (gear.gear3 >= 50d) mipA |= 2;
                    if (gear.gear1_unlk >= 0.5) mipB |= 128;
                    if (gear.gear2_unlk >= 0.5) mipB |= 32;
                    if (gear.gear3_unlk >= 0.5) mipA |= 1;
                    if (gear.terr_on_fo >= 0.5) mipB |= 1;
                    if (gear.terr_on_capt >= 0.5) mipB |= 2;

                    // Math.Round rounds to even, so 1.5 and 2.5 both give 2. Level 1 sets mipA bit
                    // 32, 2 sets mipA bit 64, 3 sets mipB bit 8, and any other value sets none.
                    // The rounded level is stored even when it is outside 1 to 3.
                    int autobrakeLevel = (int)Math.Round(gear.autobrake_level);
                    currentIniAutobrakeLevel = autobrakeLevel;
                    if (autobrakeLevel == 1) mipA |= 32;
                    else if (autobrakeLevel == 2) mipA |= 64;
                    else if (autobrakeLevel == 3) mipB |= 8;

                    // The decel flags are tested on their own, separate from the selected level,
                    // so a decel bit can light together with any level bit.
                    if (gear.autobrake_low_decel >= 0.5) mipA |= 16;
                    if (gear.autobrake_med_decel >= 0.5) mipA |= 128;
                    if (gear.autobrake_hi_decel >= 0.5) mipB |= 4;
                    if (gear.brakes_hot >= 0.5) mipA |= 4;
                    if (gear.brake_fan_on >= 0.5) mipA |= 8;

                    // 灯光测试：全部点亮
                    if (gear.annlt_switch == 0d)
                    {
                        // The light test overrides every bit set above and also fills both
                        // overhead bytes. It fires only on an exact 0, so a value such as 0.1
                        // leaves the normal bits in place.
                        mipA = 255;
                        mipB = 255;
                        overheadA = 255;
                        overheadB = 255;
                    }

                    // The game_ fields are written on every reply, even when the push below is
                    // skipped. game_red is 1 when the down-arrow flag is at 0.5 or above or during
                    // the light test, and 0 otherwise.
                    game_mipA = mipA;
                    game_mipB = mipB;
                    game_ohA = overheadA;
                    game_ohB = overheadB;
                    game_red = gear.gear_down_arrow >= 0.5 || gear.annlt_switch == 0d ? 1d : 0d;
                    game_ped = gear.ped_backlight;

                    // The values go to the device only when no hardware test is running and the
                    // device is not sleeping. Otherwise this reply changes only the game_ fields.
                    if (!isTestingHardware && !isDeviceSleeping)
                    {
                        SyncOutput20(game_mipA, game_mipB, false);
                        SyncOutput21(game_ohA, game_ohB, false);
                        SyncOutputRed(game_red, false);
                        SyncOutputBacklight(game_ped, false, false);
                    }
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_IFLY_DATA:
                {
                    if (aircraftMode != AircraftMode.IFly737Max)
                        return;

                    var ifly = (IFly_Data_Struct)data.dwData[0];
                    // Switch positions are rounded to the nearest whole number, so a reported
                    // 1.9999 is stored as 2.
                    game_ifly_autobrake_val = (int)Math.Round(ifly.autobrake_sw_val);
                    game_ifly_eng1_start_val = (int)Math.Round(ifly.eng1_start_sw_val);
                    game_ifly_eng2_start_val = (int)Math.Round(ifly.eng2_start_sw_val);
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_PMDG_DATA:
                {
                    if (aircraftMode != AircraftMode.PMDG737)
                        return;

                    var pmdg = (PMDG_Data_Struct)data.dwData[0];
                    // The six values are rounded the same way as in the iFly case, and nothing is
                    // sent to the device from here.
                    game_pmdg_autobrake_val = (int)Math.Round(pmdg.autobrake_sw_val);
                    game_pmdg_eng1_start_val = (int)Math.Round(pmdg.eng1_start_sw_val);
                    game_pmdg_eng2_start_val = (int)Math.Round(pmdg.eng2_start_sw_val);
                    game_pmdg_ign_sel_val = (int)Math.Round(pmdg.ign_sel_sw_val);
                    game_pmdg_eng1_lever_val = (int)Math.Round(pmdg.eng1_lever_val);
                    game_pmdg_eng2_lever_val = (int)Math.Round(pmdg.eng2_lever_val);

                    // The values are logged once, on the first reply after PMDG setup, because
                    // this file clears the flag only in that setup branch.
                    if (!pmdgDataLogged)
                    {
                        pmdgDataLogged = true;
                        AddLog($"PMDG 回读: 自动刹车={game_pmdg_autobrake_val} 左发={game_pmdg_eng1_start_val} " +
                               $"右发={game_pmdg_eng2_start_val} 点火={game_pmdg_ign_sel_val} " +
                               $"手柄1={game_pmdg_eng1_lever_val} 手柄2={game_pmdg_eng2_lever_val}");
                    }
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_B737_LIGHT:
                {
                    // Only iFly mode accepts REQ_B737_LIGHT. PMDG uses its own REQ_B737_LIGHT_PMDG
                    // and game_b737_pmdg_ fields, even though both modes call the shared B737
                    // setup methods.
                    if (aircraftMode != AircraftMode.IFly737Max)
                        return;

                    // Light values are copied without rounding or thresholds, so the game_b737_
                    // fields hold exactly what the simulator reported.
                    var lights = (B737_Light_Struct)data.dwData[0];
                    game_b737_landing_l = lights.landing_l;
                    game_b737_landing_r = lights.landing_r;
                    game_b737_position = lights.position;
                    game_b737_apu = lights.apu;
                    game_b737_runway_l = lights.runway_l;
                    game_b737_runway_r = lights.runway_r;
                    game_b737_taxi = lights.taxi;
                    game_b737_logo = lights.logo;
                    game_b737_beacon = lights.beacon;
                    game_b737_wing = lights.wing;
                    game_b737_wheelwell = lights.wheelwell;
                    game_b737_brightness = lights.brightness;
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_B737_LIGHT_PMDG:
                {
                    if (aircraftMode != AircraftMode.PMDG737)
                        return;

                    // As in the iFly light case, the values are stored raw, and nothing is sent to
                    // the device from this case.
                    var lights = (B737_PMDG_Light_Struct)data.dwData[0];
                    game_b737_pmdg_landing_l = lights.landing_l;
                    game_b737_pmdg_landing_r = lights.landing_r;
                    game_b737_pmdg_runway_l = lights.runway_l;
                    game_b737_pmdg_runway_r = lights.runway_r;
                    game_b737_pmdg_taxi = lights.taxi;
                    game_b737_pmdg_apu = lights.apu;
                    game_b737_pmdg_logo = lights.logo;
                    game_b737_pmdg_position = lights.position;
                    game_b737_pmdg_beacon = lights.beacon;
                    game_b737_pmdg_wing = lights.wing;
                    game_b737_pmdg_wheelwell = lights.wheelwell;
                    game_b737_pmdg_brightness = lights.brightness;
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_C919_LIGHT:
                {
                    if (aircraftMode != AircraftMode.C919)
                        return;

                    // All nineteen C919 values are copied unchanged, including the APU, fuel and
                    // engine start switches that share this light definition.
                    var lights = (C919_Light_Struct)data.dwData[0];
                    game_c919_landing_l = lights.landing_l;
                    game_c919_landing_r = lights.landing_r;
                    game_c919_landing_c = lights.landing_c;
                    game_c919_taxi = lights.taxi;
                    game_c919_logo = lights.logo;
                    game_c919_nav = lights.nav;
                    game_c919_wing = lights.wing;
                    game_c919_runway = lights.runway;
                    game_c919_belt = lights.belt;
                    game_c919_no_smkg = lights.no_smkg;
                    game_c919_beacon = lights.beacon;
                    game_c919_strobe = lights.strobe;
                    game_c919_apu_master = lights.apu_master;
                    game_c919_apu_start = lights.apu_start;
                    game_c919_brightness = lights.brightness;
                    game_c919_fuel_l = lights.fuel_l;
                    game_c919_fuel_r = lights.fuel_r;
                    game_c919_eng_l = lights.eng_l;
                    game_c919_eng_r = lights.eng_r;
                    return;
                }

                case (uint)DATA_REQUESTS.REQ_FBW_DATA:
                {
                    // Both FBW modes are accepted because they share this request ID. The mode
                    // then decides which struct dwData[0] is cast to, and it must match the struct
                    // registered in the title branch.
                    if (aircraftMode != AircraftMode.FlyByWire && aircraftMode != AircraftMode.FlyByWireA380)
                        return;

                    byte mipA = 0;
                    byte mipB = 0;

                    if (aircraftMode == AircraftMode.FlyByWireA380)
                    {
                        var a380 = (FBW_A380_Data_Struct)data.dwData[0];
                        game_fbw_antiskid = a380.antiskid_active;
                        game_terr_capt = a380.terr_on_nd_capt;
                        game_terr_fo = a380.terr_on_nd_fo;
                        // On the A380 path the terrain values count only when exactly 2, unlike
                        // the A320 path's 0.5 threshold. sim_on_ground becomes a bool at 0.5, and
                        // the selected autobrake mode is stored rounded.
                        game_sim_on_ground = a380.sim_on_ground > 0.5;
                        game_a380_autobrake_mode = (int)Math.Round(a380.autobrake_mode);

                        if (game_terr_capt == 2d) mipB |= 2;
                        if (game_terr_fo == 2d) mipB |= 1;

                        // mipA bit 8 lights when the rounded selected mode or the armed mode
                        // equals 1. Bit 4 also needs armed mode 1 and the decel light.
                        int armedMode = (int)Math.Round(a380.autobrake_armed_mode);
                        bool decel = a380.autobrake_decel_light > 0.5;

                        if ((int)Math.Round(a380.autobrake_mode) == 1 || armedMode == 1)
                            mipA |= 8;
                        if (armedMode == 1 & decel)
                            mipA |= 4;

                        // The time of each armed-mode change is recorded, so the blinking for
                        // modes 4 and 6 starts its lit second at the change. lastA380ArmedMode and
                        // a380AbModeChangeTime keep their values between replies.
                        if (armedMode != lastA380ArmedMode)
                        {
                            lastA380ArmedMode = armedMode;
                            a380AbModeChangeTime = DateTime.Now;
                        }

                        // Modes 2 and 3 light steadily, mode 4 blinks the same bit as mode 3, mode
                        // 5 lights mipB bit 8 steadily and mode 6 blinks it. In each case the
                        // decel light adds its paired bit without blinking. Other values add
                        // nothing here.
                        if (armedMode == 2)
                        {
                            mipA |= 32;
                            if (decel) mipA |= 16;
                        }
                        else if (armedMode == 3)
                        {
                            mipA |= 64;
                            if (decel) mipA |= 128;
                        }
                        else if (armedMode == 4)
                        {
                            // 闪烁：每 2 秒亮 1 秒
                            if ((DateTime.Now - a380AbModeChangeTime).TotalSeconds % 2d < 1d) mipA |= 64;
                            if (decel) mipA |= 128;
                        }
                        else if (armedMode == 5)
                        {
                            mipB |= 8;
                            if (decel) mipB |= 4;
                        }
                        else if (armedMode == 6)
                        {
                            // Elapsed time modulo 2 under 1 means lit. For example, 0.4 s after
                            // the change gives 0.4 (lit), 1.3 s gives 1.3 (dark) and 2.2 s gives
                            // 0.2 (lit).
                            if ((DateTime.Now - a380AbModeChangeTime).TotalSeconds % 2d < 1d) mipB |= 8;
                            if (decel) mipB |= 4;
                        }

                        // Positions are rounded first. A gear above 90 sets its first bit, and a
                        // door above 0 while the gear is under 100 sets the second. For example,
                        // gear 95 with door 3 sets both, gear 99.6 rounds to 100 so only the first
                        // is set, and gear 40 with door 0 sets neither.
                        double gearCenter = Math.Round(a380.gear_center_position);
                        double gearLeft = Math.Round(a380.gear_left_position);
                        double gearRight = Math.Round(a380.gear_right_position);
                        double doorCenter = Math.Round(a380.door_center_position);
                        double doorLeft = Math.Round(a380.door_left_position);
                        double doorRight = Math.Round(a380.door_right_position);

                        if (gearCenter > 90d) mipB |= 16;
                        if (doorCenter > 0d && gearCenter < 100d) mipB |= 32;
                        if (gearLeft > 90d) mipB |= 64;
                        if (doorLeft > 0d && gearLeft < 100d) mipB |= 128;
                        if (gearRight > 90d) mipA |= 2;
                        if (doorRight > 0d && gearRight < 100d) mipA |= 1;

                        // An exact 0 overrides every bit above with 255. The A380 path never calls
                        // SyncOutput21, so the overhead bytes are not sent in this mode.
                        if (a380.intlt_ann == 0d)
                        {
                            mipA = 255;
                            mipB = 255;
                        }

                        game_mipA = mipA;
                        game_mipB = mipB;
                        // The backlight value is passed through unchanged. game_red uses the same
                        // rule as the A320 path: either FWC arrow at 0.5 or above, or the light
                        // test.
                        game_ped = a380.ped_backlight;
                        game_red = a380.lg_red_arrow_fwc1 >= 0.5 || a380.lg_red_arrow_fwc2 >= 0.5 || a380.intlt_ann == 0d ? 1d : 0d;

                        if (!isTestingHardware && !isDeviceSleeping)
                        {
                            SyncOutput20(game_mipA, game_mipB, false);
                            SyncOutputRed(game_red, false);
                            SyncOutputBacklight(game_ped, false, false);
                        }
                        return;
                    }

                    // Reached only in FlyByWire mode, because the A380 block above always returns.
                    var fbw = (FBW_Data_Struct)data.dwData[0];
                    game_fbw_antiskid = fbw.antiskid_active;

                    if (fbw.brakes_hot > 0.5) mipA |= 4;
                    // In this mode hot brakes use bit 4 and the brake fan uses bit 8.
                    if (fbw.brake_fan_on > 0.5) mipA |= 8;
                    if (fbw.terr_on_nd_fo > 0.5) mipB |= 1;
                    if (fbw.terr_on_nd_capt > 0.5) mipB |= 2;

                    // Armed modes map one step lower than on the A380. Mode 1 lights mipA bit 32,
                    // mode 2 lights mipA bit 64, and modes 3 and 4 both light mipB bit 8, each
                    // with its paired decel bit. Nothing blinks on this aircraft.
                    int fbwArmedMode = (int)Math.Round(fbw.autobrake_armed_mode);
                    bool fbwDecel = fbw.autobrake_decel_light > 0.5;
                    if (fbwArmedMode == 1)
                    {
                        mipA |= 32;
                        if (fbwDecel) mipA |= 16;
                    }
                    else if (fbwArmedMode == 2)
                    {
                        mipA |= 64;
                        if (fbwDecel) mipA |= 128;
                    }
                    else if (fbwArmedMode == 3 || fbwArmedMode == 4)
                    {
                        mipB |= 8;
                        if (fbwDecel) mipB |= 4;
                    }

                    // Each downlocked or unlocked flag sets its own bit at above 0.5, so a gear
                    // that reports both flags lights both bits together.
                    if (fbw.down_nose > 0.5) mipB |= 16;
                    if (fbw.unlk_nose > 0.5) mipB |= 32;
                    if (fbw.down_right > 0.5) mipA |= 2;
                    if (fbw.unlk_right > 0.5) mipA |= 1;
                    if (fbw.down_left > 0.5) mipB |= 64;
                    if (fbw.unlk_left > 0.5) mipB |= 128;

                    // The light test here also needs an exact 0 and overrides all bits set above.
                    if (fbw.intlt_ann == 0d)
                    {
                        mipA = 255;
                        mipB = 255;
                    }

                    game_mipA = mipA;
                    game_mipB = mipB;
                    game_ped = fbw.ped_backlight;
                    game_red = fbw.lg_red_arrow_fwc1 >= 0.5 || fbw.lg_red_arrow_fwc2 >= 0.5 || fbw.intlt_ann == 0d ? 1d : 0d;

                    if (!isTestingHardware && !isDeviceSleeping)
                    {
                        SyncOutput20(game_mipA, game_mipB, false);
                        SyncOutputRed(game_red, false);
                        SyncOutputBacklight(game_ped, false, false);
                    }
                    return;
                }
            }
        }
    }
}
