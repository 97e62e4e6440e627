/*
 * Declares the enums used on the IBS bus: device connection states, 29-bit identifiers for address
 * claiming, identifiers for the fields of a device NAME, and code tables for those fields. Most
 * enums are byte-backed so a value can be cast straight to or from a message byte; the identifier,
 * mask, MC, ECU_FIELD and PCFG enums are uint. PEVT and PCFG pack three bit fields into one number
 * through shared mask members. Several enums give one number to more than one name, and for such a
 * value Enum.ToString may return any of the names that share it.
 */
namespace Mivatix.Ibs
{
    /// enum IbsDeviceStatus_t
    public enum IbsDeviceStatus : byte
    {
        /// <summary>
        /// Byte values, so a status can be written into or read from a single message byte.
        /// </summary>
        IDLE = 0,
        CONNECTING = 1,
        ONLINE = 2,
        OFFLINE = 3
    };

    public enum IbsIdType : uint
    {
        /// <summary>
        /// In the J1939 29-bit layout that these values follow, the top bits give priority 6, the
        /// second byte is the PDU format (0xEA, 0xEE, 0xFE), the third is 0xFF, and the low byte,
        /// the source address, is zero in each value.
        /// </summary>
        RequestForAddressClaimed = 0x18EAFF00u,
        AddressClaimed = 0x18EEFF00u,
        CommandedAddress = 0x18FED800u,
    }

    public enum IbsMaskType : uint
    {
        /// <summary>
        /// Two 32-bit masks: every bit clear or every bit set.
        /// </summary>
        DO_NOT_CARE = 0x00000000u,
        CARE = 0xFFFFFFFFu,
    }

    public enum IbsNameFieldIds_t
    {
        /// <summary>
        /// Numbers the NAME fields in their own order; ECU_FIELD numbers the same fields
        /// differently, so IndustryGroup is 1 here but INDUSTRY_GROUP is 9 there.
        /// </summary>
        SelfConfigurableAddress = 0,
        IndustryGroup = 1,
        DeviceClassInstance = 2,
        DeviceClass = 3,
        Function = 4,
        FunctionInstance = 5,
        EcuInstance = 6,
        ManufacturerCode = 7,
        IdentityNumber = 8
    }

    public enum IG : byte
    {
        /// <summary>
        /// Byte codes 0 to 5; a number outside this range casts to an unnamed value.
        /// </summary>
        GLOBAL = 0,
        ON_HIGHWAY = 1,
        AGRICULTURE = 2,
        CONSTRUCTION = 3,
        MARINE = 4,
        INDUSTRIAL = 5
    }

    public enum ECU_TYPE : byte
    {
        /// <summary>
        /// Byte codes 0 to 6.
        /// </summary>
        NON_SPECIFIC = 0,
        IMU = 1,
        USBCAN = 2,
        PCU = 3,
        SMARTBASE = 4,
        SCU = 5,
        STU = 6
    }
    
    public enum DC : byte
    {
        /// <summary>
        /// Byte codes 0 to 15, one per name.
        /// </summary>
        NON_SPECIFIC = 0,
        TRACTOR = 1,
        PRIMARY_TILLAGE = 2,
        SECONDARY_TILLAGE = 3,
        SEEDER = 4,
        FERTILIZER = 5,
        SPRAYER = 6,
        HARVESTER = 7,
        ROOT_HARVESTER = 8,
        FORAGE = 9,
        IRRIGATION = 10,
        TRANSPORT = 11,
        FARMYARD_WORK = 12,
        AUX_UNIT = 13,
        SPECIAL_CROP = 14,
        MUNICIPAL_WORK = 15
    }

    public enum FN_IG0_DC0 : byte
    {
        /// <summary>
        /// The FN_IG... enums below only list codes from 128 upward; numbers marked Reserved have
        /// no member, and the same name with the same number, such as MACHINE_CONTROL 132, is still
        /// a separate type in each enum, so comparing them across enums needs a cast to byte.
        /// </summary>
        RESERVED = 128,
        ON_BOARD_DIAGNOSTIC_SERVICE_TOOL = 129,
        ON_BOARD_DATA_LOGGER = 130,
    }

    public enum FN_IG2_DC0 : byte
    {
        NON_VIRTUAL_TERMINAL_DISPLAY = 128,
        OPERATOR_CONTROL = 129,
        TASK_CONTROL = 130,
        POSITION_CONTROL = 131,
        MACHINE_CONTROL = 132,
        FOREIGN_OBJECT_DETECTION = 133,
        TRACTOR_ECU = 134
    }

    public enum FN_IG2_DC1 : byte
    {
        AUXILIARY_VALVE_CONTROL = 129,
        REAR_HITCH_CONTROL = 130,
        FRONT_HITCH_CONTROL = 131,
        MACHINE_CONTROL = 132
    }

    public enum FN_IG2_DC2 : byte
    {
        // 128 Reserved
        // 129 Reserved
        // 130 Reserved
        // 131 Reserved
        MACHINE_CONTROL = 132,
        // 133 Reserved
        // 134 Reserved
    }

    public enum FN_IG2_DC3 : byte
    {
        // 128 Reserved
        // 129 Reserved
        // 130 Reserved
        // 131 Reserved
        MACHINE_CONTROL = 132,
        // 133 Reserved
        // 134 Reserved
    }

    public enum FN_IG2_DC4 : byte
    {
        RATE_CONTROL = 128,
        SECTION_ON_OFF_CONTROL = 129,
        // 130 Reserved
        // 131 Reserved
        MACHINE_CONTROL = 132,
        PRODUCT_FLOW = 133,
        PRODUCT_LEVEL = 134,
    }

    public enum FN_IG2_DC5 : byte
    {
        RATE_CONTROL = 128,
        SECTION_ON_OFF_CONTROL = 129,
        // 130 Reserved
        // 131 Reserved
        MACHINE_CONTROL = 132,
        PRODUCT_FLOW = 133,
        PRODUCT_LEVEL = 134,
    }

    public enum FN_IG2_DC6 : byte
    {
        RATE_CONTROL = 128,
        SECTION_ON_OFF_CONTROL = 129,
        PRODUCT_PRESSURE = 130,
        // 131 Reserved
        MACHINE_CONTROL = 132,
        PRODUCT_FLOW = 133,
        PRODUCT_LEVEL = 134
    }

    public enum FN_IG2_DC7 : byte
    {
        TAILING_MONITOR = 128,
        HEADER_CONTROL = 129,
        PRODUCT_LOSS_MONITOR = 130,
        PRODUCT_MOISTURE_SENSOR = 131,
        MACHINE_CONTROL = 132,
        PRODUCT_FLOW = 133,
        PRODUCT_LEVEL = 134
    }

    public enum FN_IG2_DC9 : byte
    {
        TWINE_WRAPPER_CONTROL = 128,
        // 129 Reserved
        // 130 Reserved
        // 131 Reserved
        MACHINE_CONTROL = 132,
        PRODUCT_FLOW = 133,
        // 134 Reserved
    }

    public enum FNI : byte
    {
        // Commanded Address ECU
        FNI_MASTER_MACHINE_CONTROL_DC02 = 0,
        // Hydraulic ECU
        FNI_HYDRAULIC_MACHINE_CONTROL_DC02 = 1,

        // Commanded Address ECU
        FNI_MASTER_MACHINE_CONTROL_DC04 = 0,
        // Rear Section Control
        FNI_REAR_MACHINE_CONTROL_DC04 = 1,
        // Front Section Control
        FNI_FRONT_MACHINE_CONTROL_DC04 = 2,

        // Commanded Address ECU
        FNI_MASTER_MACHINE_CONTROL_DC06 = 0,
        // Spray Mode         
        FNI_SPRAY_MODE_MACHINE_CONTROL_DC06 = 1,
        // Water ECU 
        FNI_WATER_MACHINE_CONTROL_DC06 = 2,
        // Hydraulic Sprayer Boom ECU
        FNI_HYDRAULIC_MACHINE_CONTROL_DC06 = 3,
        // Boom Level ECU
        FNI_BOOM_LEVEL_MACHINE_CONTROL_DC06 = 4,

        FNI_MASTER_MACHINE_CONTROL_DC08 = 0,
        FNI_HYDRAULIC_MACHINE_CONTROL_1_DC08 = 1,
        FNI_HYDRAULIC_MACHINE_CONTROL_2_DC08 = 2,
    }

    public enum OperationStatus : byte
    {
        /// <summary>
        /// Single-byte flag: 0 for manual, 1 for automatic.
        /// </summary>
        MANUAL = 0,
        AUTO = 1
    }

    public enum OnOffStatus : byte
    {
        OFF = 0,
        ON = 1
    }
    
    public enum MC : uint
    {
        /// <summary>
        /// Sparse uint codes; casting a number that is not listed gives an unnamed value whose
        /// ToString is only the digits.
        /// </summary>
        CAT = 8,
        JOHN_DEERE = 33,
        ROBERT_BOSCH_CORP = 50,
        ROBERT_BOSCH_GMBH = 51,
        KVERNELAND = 89,
        AGCO = 102,
        BEELINE = 116,
        NAVTRONICS = 317,
        ZENVERA = 1846,
    }

    public enum FN : byte
    {
        /// <summary>
        /// Byte codes 0 to 67 in sequence, with NOT_AVAILABLE at 255, the largest byte value.
        /// </summary>
        ENGINE = 0,
        AUXILIARY_POWER_UNIT = 1,
        ELECTRIC_PROPULSION_CONTROL = 2,
        TRANSMISSION = 3,
        BATTERY_PACK_MONITOR = 4,
        SHIFT_CONTROL = 5,
        POWER_TAKE_OFF_CONTROL_1 = 6,
        AXLE_STEERING = 7,
        AXLE_DRIVING = 8,
        BRAKES_SYSTEM_CONTROL = 9,
        BRAKES_STEER_AXLE_CONTROL = 10,
        BRAKES_DRIVE_AXLE_CONTROL = 11,
        RETARDER_ENGINE = 12,
        RETARDER_DRIVELINE = 13,
        CRUISE_CONTROL = 14,
        FUEL_SYSTEM = 15,
        STEERING_CONTROL = 16,
        SUSPENSION_CONTROL_STEER_AXLE = 17,
        SUSPENSION_CONTROL_DRIVE_AXLE = 18,
        INSTRUMENT_CLUSTER = 19,
        TRIP_RECORDER = 20,
        CAB_CLIMATE_CONTROL = 21,
        AERODYNAMIC_CONTROL = 22,
        VEHICLE_NAVIGATION = 23,
        VEHICLE_SECURITY = 24,
        NETWORK_INTERCONNECT_UNIT = 25,
        BODY_CONTROL = 26,
        POWER_TAKE_OFF_CONTROL_2 = 27,
        OFF_VEHICLE_GATEWAY = 28,
        VIRTUAL_TERMINAL = 29,
        MANAGEMENT_COMPUTER_1 = 30,
        PROPULSION_BATTERY_CHARGER = 31,
        HEADWAY_CONTROL = 32,
        SYSTEM_MONITOR = 33,
        HYDRAULIC_PUMP_CONTROL = 34,
        SUSPENSION_SYSTEM_CONTROL = 35,
        PNEUMATIC_SYSTEM_CONTROL = 36,
        CAB_CONTROLLER = 37,
        TYRE_PRESSURE_CONTROL = 38,
        IGNITION_CONTROL = 39,
        SEAT_CONTROL = 40,
        OPERATOR_CONTROLS_LIGHTING = 41,
        WATER_PUMP_CONTROL = 42,
        TRANSMISSION_DISPLAY = 43,
        EXHAUST_EMISSION_CONTROL = 44,
        VEHICLE_DYNAMIC_STABILITY_CONTROL = 45,
        OIL_SYSTEM_MONITOR = 46,
        INFORMATION_SYSTEM_CONTROL_1 = 47,
        RAMP_CONTROL = 48,
        CLUTCH_CONVERTER_CONTROL = 49,
        AUXILIARY_HEATER = 50,
        FORWARD_COLLISION_WARNING_SYSTEM = 51,
        CHASSIS_CONTROL = 52,
        ALTERNATOR_ELECTRICAL_CHARGE_SYSTEM = 53,
        COMMUNICATIONS_CELLULAR = 54,
        COMMUNICATIONS_SATELLITE = 55,
        COMMUNICATIONS_RADIO = 56,
        OPERATOR_CONTROLS_STEERING_COLUMN = 57,
        FAN_DRIVE_CONTROL = 58,
        STARTER = 59,
        CAB_DISPLAY_CAB = 60,
        FILE_SERVER_OR_PRINTER = 61,
        ON_BOARD_DIAGNOSTIC_UNIT = 62,
        ENGINE_VALVE_CONTROLLER = 63,
        ENDURANCE_BRAKING = 64,
        GAS_FLOW_MEASUREMENT = 65,
        IO_CONTROLLER = 66,
        ELECTRICAL_SYSTEM_CONTROLLER = 67,
        NOT_AVAILABLE = 255
    };

    public enum ECU_FIELD : uint
    {
        /// <summary>
        /// Numbered 0 to 11 in the order listed, which is not the order of IbsNameFieldIds_t.
        /// </summary>
        DEVICE_CLASS = 0,
        DEVICE_CLASS_INSTANCE,
        ECU_INSTANCE,
        ECU_TYPE,
        FUNCTION,
        FUNCTION_INSTANCE,
        FLASH_STATUS,
        HARDWARE_VERSIE,
        IDENTITY_NUMBER,
        INDUSTRY_GROUP,
        MANUFACTURER_CODE,
        SELF_CONFIGURABLE_ADDRESS,
    }

    public enum PEVT : byte
    {
        // PEVT: SET PARAMETER MODIFIER - Modifiers
        MOD_TOTAL = 0,
        MOD_COUNT = 1,
        MOD_TIME = 2,
        MOD_NAME = 7,
        MOD_MASK = 0x07,

        // PEVT: SET PARAMETER MODIFIER - Types
        // Seconds
        TYPE_SECONDS = 0,
        // Time/Date
        TYPE_TIME_DATE = 8,

        /// <summary>
        /// Shares 0 with TYPE_SECONDS, and TYPE_WORD shares 8 with TYPE_TIME_DATE, so a masked type
        /// value alone does not tell the two readings apart.
        /// </summary>
        TYPE_BYTE = 0,
        TYPE_WORD = 8,

        TYPE_DWORD = 0x10,

        TYPE_MASK = 0x18,

        MSG_RESET = 0,
        MSG_SET = 32,
        MSG_REQUEST = 64,
        MSG_RESPONSE = 128,
        /// <summary>
        /// Equal to MSG_MASK, so it is the value with all three message bits set.
        /// </summary>
        MSG_NA = 0xE0,
        MSG_MASK = 0xE0,

        // Number Of Chars To Represent MOD_NAME
        MAX_NAME_LEN = 13
    };

    public enum PCFG : uint
    {
        /// <summary>
        /// Same modifier field as PEVT, bits 0 to 2 under MOD_MASK 7, but the type takes bits 3 to
        /// 5 (TYPE_MASK 56) and the message kind bits 6 to 7 (MSG_MASK 0xC0). For example
        /// MSG_REQUEST | TYPE_FLOAT | MOD_MAXIMUM is 64 + 48 + 3 = 115, and 115 &amp; 56 gives 48,
        /// the float type.
        /// </summary>
        MOD_ACTUAL = 0,
        MOD_DEFAULT = 1,
        MOD_MINIMUM = 2,
        MOD_MAXIMUM = 3,
        MOD_STEP = 4,
        MOD_UNIT = 5,
        MOD_LEVEL = 6,
        MOD_NAME = 7,
        MOD_MASK = 0x7,

        TYPE_BYTE = 0,
        TYPE_CHAR = 8,
        TYPE_WORD = 16,
        TYPE_SHORT = 24,
        TYPE_DWORD = 32,
        TYPE_LONG = 40,
        TYPE_FLOAT = 48,
        TYPE_STRING = 56,
        TYPE_MASK = 56,

        /// <summary>
        /// Zero, so a value with both message bits clear reads as a set.
        /// </summary>
        MSG_SET = 0,    // or Value From IBS Message
        MSG_REQUEST = 64,
        MSG_RESPONSE = 128,
        MSG_NA = 0xC0,
        MSG_MASK = 0xC0,

        /// <summary>
        /// These levels have no mask member and reuse the numbers 0 to 2 of MOD_ACTUAL to
        /// MOD_MINIMUM, so they cannot be told apart from those by value alone.
        /// </summary>
        LVL_FACTORY = 0,
        LVL_SERVICE = 1,
        LVL_FARMER = 2,

        // Number Of Chars To Represent MOD_NAME From IBS Messages
        MAX_NAME_LEN = 24
    };
} // end of namespace
