-- flow engine
-- 项目停留的节点：done=0 当前停留，done=1 已离开（取回时恢复）；fromnode/fromuser 为送来的节点和用户
CREATE TABLE tbItemNode (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    flowid VARCHAR(50) NOT NULL,
    itemid VARCHAR(50) NOT NULL,
    nodeid VARCHAR(50) NOT NULL,
    fromnode VARCHAR(50),
    fromuser INTEGER,
    intime DATETIME,
    done INTEGER NOT NULL DEFAULT 0
);
-- 流程历史：每次操作一行；flowstate 为操作类型 0 创建 1 保存 2 提交 3 归档 4 作废 5 打回 6 取回
CREATE TABLE tbItemHis (
    hisid INTEGER PRIMARY KEY AUTOINCREMENT,
    flowid VARCHAR(50) NOT NULL,
    itemid VARCHAR(50) NOT NULL,
    nodeid VARCHAR(50),
    tonode VARCHAR(200),
    usernum INTEGER,
    opttime DATETIME,
    opt VARCHAR(20),
    flowstate INTEGER NOT NULL,
    remark VARCHAR(500),
    clientip VARCHAR(50)
);
-- 用户所属角色（UserDB.IsHasBitPriv：用户直接有权限位 tbUserGroupBit，或经角色 tbPrivGroupBit）
CREATE TABLE tbUserPrivGroup (
    usernum INTEGER,
    privgroupID INTEGER
);
