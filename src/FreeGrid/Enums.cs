/*
 * Declares integer-backed enumerations. The two enums whose names start with e lowercase sit in
 * the FreeGrid namespace, while the rest are declared in the global namespace, so code using them
 * needs no FreeGrid import.
 */
namespace FreeGrid
{
    public enum eModuleType
    {
        eModule = 1,
        ePage = 2,
        eFlow = 3,
        ePageList = 4,
        ePDP = 5,
    }

    public enum eNodeType
    {
        eFold = 0,
        ePage = 1,
    }
}

public enum AlignEnum
{
    left = 0,
    right = 1,
}

public enum FormatEnum
{
    年 = 0,
    月 = 1,
    日 = 2,
}

/// <summary>
/// Members run from 1 to 24 with no zero member, so default(PowerEnum) is 0 and names none of them.
/// </summary>
public enum PowerEnum
{
    runway_nowway_edit = 1,
    runway_stand_edit = 2,
    runway_history_edit = 3,
    runway_stand_manager = 4,
    runway_stand_read = 5,
    runway_history_read = 6,
    runway_fault_read = 7,
    runway_fault_edit = 8,
    runway_earthline_read = 9,
    runway_earthline_edit = 10,
    runway_appfile_read = 11,
    runway_appfile_edit = 12,
    runway_appfile_group = 13,
    runway_appfile_ticket = 14,
    runway_graph_edit = 15,
    runway_graph_verify = 16,
    runway_graph_public = 17,
    runway_nowway_imidate = 18,
    runway_protect_read = 19,
    runway_protect_edit = 20,
    runway_protect_verify = 21,
    runway_protect_end = 22,
    runway_impuser_read = 23,
    runway_impuser_edit = 24,
}

public enum ProtectState
{
    编制 = 0,
    审核中 = 1,
    发布 = 2,
    结束 = 3,
}

/// <summary>
/// Values are explicit and not contiguous; 35 to 48 and several later ranges are unassigned. An
/// integer read from storage maps to a named member only when it equals a listed number, and any
/// other number still casts but prints as digits.
/// </summary>
public enum eDeviceTypeName
{
    线缆 = 1,
    线路 = 2,
    空气间歇 = 3,
    避雷器 = 4,
    普通开关 = 5,
    母线 = 6,
    小车开关 = 7,
    小车刀闸 = 8,
    接地电容 = 9,
    熔断丝 = 10,
    发电机 = 11,
    接地桩 = 12,
    固定接地 = 13,
    单端线路 = 14,
    跨接线 = 15,
    T接 = 16,
    负荷 = 17,
    变压器负荷 = 18,
    令克 = 19,
    PT2 = 20,
    PT3 = 21,
    接地电抗 = 22,
    串连电容 = 23,
    小电阻 = 24,
    串连电抗 = 25,
    刀闸 = 26,
    小车 = 27,
    自藕可调绕组 = 28,
    星型绕组 = 29,
    三角绕组 = 30,
    星型可调绕组 = 31,
    自藕绕组 = 32,
    星型接地绕组 = 33,
    星型接地可调绕组 = 34,
    挑火剪刀 = 49,
    直连线 = 50,
    地刀 = 51,
    用户信息 = 56,
    厂站信息 = 57,
    配电所 = 58,
    标示牌 = 61,
    压板 = 100,
    软地线 = 101,
    Z型变 = 102,
    变压器 = 150,
    保护盘 = 151,
}
