-- Norvivia 数据库结构（SQLite）。启动命令在库文件不存在时用本文件建库，测试也用它建新库。
-- 日期时间存为文本 'yyyy-MM-dd HH:mm:ss'。

-- 菜单模块。modulepriv：空为人人可见；否则为逗号分隔的权限位值(tbprivbits.bitValue)，如 "12,15"，
-- 用户持有其中任一位即可（直接授予 tbUserGroupBit，或经角色 tbUserPrivGroup + tbPrivGroupBit）
CREATE TABLE tbModuleInfo (
    moduleid INTEGER PRIMARY KEY AUTOINCREMENT,
    modulename TEXT,
    moduletype INTEGER,
    modulearg TEXT,
    img TEXT,
    imghover TEXT,
    imgselect TEXT,
    modulepriv TEXT,
    pmoduleid INTEGER,
    moduleidx INTEGER
);

-- 上传文件；filetype 0 为磁盘文件（filepath 为路径），1 为库内文件（filepath 为 tbBinaryFiles.fileid）
CREATE TABLE tbUploadFiles (
    fileid INTEGER PRIMARY KEY AUTOINCREMENT,
    filename TEXT,
    filetype INTEGER,
    filepath TEXT,
    filetime DATETIME,
    fileuser TEXT
);

CREATE TABLE tbBinaryFiles (
    fileid INTEGER PRIMARY KEY AUTOINCREMENT,
    filecontent BLOB
);

-- IP/MAC 配置；type 1 允许登录，2 禁止时段，3 允许跨域的来源。StartTime/EndTime 为小时数或日期时间
CREATE TABLE tbIpConfig (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    IP TEXT,
    Mac TEXT,
    StartTime TEXT,
    EndTime TEXT,
    type INTEGER
);
-- 本机（127.0.0.1）允许登录（CHECKVERSION 1 时登录检查此表）
INSERT INTO tbIpConfig (IP, Mac, StartTime, EndTime, type) VALUES ('127.0.0.1', '', '', '', 1);

-- 用户允许的登录地址；某用户没有行即不限制
CREATE TABLE unify_priv_address (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    IP TEXT,
    ADDRESS TEXT,
    USERNUM INTEGER
);

CREATE TABLE unify_priv_user_resp_rela (
    resp_area_id TEXT,
    user_id TEXT
);

CREATE TABLE unify_priv_user_operation_rela (
    user_id TEXT,
    opt_id TEXT
);

CREATE TABLE unify_priv_operation_resp_rela (
    resp_area_id TEXT,
    opt_id TEXT
);

CREATE TABLE unify_priv_resp_area_layer (
    parent_id TEXT,
    son_id TEXT
);

-- 审计日志（DBAdapter.AddAuditLog 写入）
CREATE TABLE tbUserAuditLog (
    logid INTEGER PRIMARY KEY AUTOINCREMENT,
    logtime DATETIME,
    logusername TEXT,
    logusernum TEXT,
    logtype TEXT,
    logip TEXT,
    loglevel INTEGER,
    logcontent TEXT,
    logextra TEXT,
    logresult INTEGER,
    logexceptlevel INTEGER
);

CREATE TABLE tbuserauditlogtype (
    LOGTYPEID INTEGER PRIMARY KEY AUTOINCREMENT,
    LOGTYPEDESC TEXT,
    LOGTYPEEXCEPTLEVEL INTEGER,
    ISAUDIT INTEGER,
    ISTOCONFIG INTEGER
);

-- 登录记录（LoginSql.xml）：每次登录一行，errorcount 0 为成功，1 为失败
CREATE TABLE tbLoginInfo (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    logintime DATETIME,
    loginip TEXT,
    loginid TEXT,
    errorcount INTEGER,
    loginfail INTEGER,
    loginname TEXT,
    sessionid TEXT
);

-- 控件目录与控件属性配置
CREATE TABLE tbCtrlInfo (
    ctrltag TEXT,
    ctrldll TEXT,
    ctrlname TEXT,
    ctrldesc TEXT,
    jsclass TEXT
);
-- 母版页标签（NorviviaGridEx.RegisterAllLib 注册）；jsclass 为客户端类的脚本表达式
INSERT INTO tbCtrlInfo (ctrltag, ctrldll, ctrlname, ctrldesc, jsclass) VALUES ('yshmasterpage', 'this', 'NorviviaMasterPage', '母版页', 'null');

-- cfgname 's' 为样式行，keyname 对应 tbCtrlStyle.stylename
CREATE TABLE tbCtrlConfig (
    cfgid INTEGER PRIMARY KEY AUTOINCREMENT,
    tagname TEXT,
    cfgname TEXT,
    keyname TEXT,
    keydesc TEXT,
    keytype INTEGER,
    defvalue TEXT,
    pcfgid INTEGER,
    iscommon INTEGER
);

CREATE TABLE tbCtrlStyle (
    stylename TEXT,
    styledesc TEXT,
    styletype INTEGER,
    defaultvalue TEXT,
    parentstyle TEXT,
    shortname TEXT
);

-- 用户、部门与权限。userid 为登录名；userpwd 为口令的 md5（32位小写十六进制，客户端 md5.js 计算后提交）；
-- usertype 1 正常、2 休眠；issuper 1 为超级用户；deptidx 为所在部门
CREATE TABLE dbUser (
    usernum INTEGER PRIMARY KEY AUTOINCREMENT,
    userid TEXT,
    username TEXT,
    userpwd TEXT,
    usertype INTEGER,
    activetime DATETIME,
    issuper INTEGER DEFAULT 0,
    deptidx INTEGER
);

-- 口令修改记录
CREATE TABLE dbUserPasswd (
    usernum INTEGER,
    userpwd TEXT,
    changetime DATETIME
);

CREATE TABLE dbDept (
    deptidx INTEGER PRIMARY KEY AUTOINCREMENT,
    pDeptIdx INTEGER,
    deptname TEXT
);

CREATE TABLE dbStaUserRela (
    staid TEXT,
    userid TEXT
);

CREATE TABLE tbprivbits (
    bitID TEXT,
    bitValue INTEGER,
    bitDesc TEXT,
    ifVisible INTEGER
);

-- 用户的角色
CREATE TABLE tbUserPrivGroup (
    usernum INTEGER,
    privgroupID INTEGER
);

-- 角色的权限位
CREATE TABLE tbPrivGroupBit (
    privgroupID INTEGER,
    bitValue INTEGER,
    programNum INTEGER
);

-- 直接授予用户的权限位（programNum 0）
CREATE TABLE tbUserGroupBit (
    usernum INTEGER,
    bitValue INTEGER,
    programNum INTEGER
);

-- 最少数据：部门 1；管理员 admin / Admin@123（序号1，超级用户），用户 user2 / User2@123（序号2）
INSERT INTO dbDept (deptidx, pDeptIdx, deptname) VALUES (1, NULL, '总部');
INSERT INTO dbUser (usernum, userid, username, userpwd, usertype, issuper, deptidx) VALUES (1, 'admin', '管理员', '0e7517141fb53f21ee439b355b5a1d0a', 1, 1, 1);
INSERT INTO dbUser (usernum, userid, username, userpwd, usertype, issuper, deptidx) VALUES (2, 'user2', '用户二', '9da6aa796e617af6d1d2c946e93a4451', 1, 0, 1);

-- flow engine
-- 项目停留的节点：done=0 当前停留，done=1 已离开（取回时恢复）；fromnode/fromuser 为送来的节点和用户
CREATE TABLE tbItemNode (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    flowid VARCHAR(50),
    itemid VARCHAR(50),
    nodeid VARCHAR(50),
    fromnode VARCHAR(50),
    fromuser INTEGER,
    intime DATETIME,
    done INTEGER DEFAULT 0
);

-- 流程历史：每次操作一行；flowstate 为操作类型 0 创建 1 保存 2 提交 3 归档 4 作废 5 打回 6 取回
CREATE TABLE tbItemHis (
    hisid INTEGER PRIMARY KEY AUTOINCREMENT,
    flowid VARCHAR(50),
    itemid VARCHAR(50),
    nodeid VARCHAR(50),
    tonode VARCHAR(200),
    usernum INTEGER,
    opttime DATETIME,
    opt VARCHAR(20),
    flowstate INTEGER,
    remark VARCHAR(500),
    clientip VARCHAR(50)
);

-- files：用户的照片(photo)、附件(attachment，可为逗号分隔的多个)、签名(signfile)，存 tbUploadFiles.fileid；
-- 模板 conn/gridxml/userfile.xml。downloadfile 标签由目录注册（不在 RegisterBaseControl 中）
ALTER TABLE dbUser ADD COLUMN photo TEXT;
ALTER TABLE dbUser ADD COLUMN attachment TEXT;
ALTER TABLE dbUser ADD COLUMN signfile TEXT;
INSERT INTO tbCtrlInfo (ctrltag, ctrldll, ctrlname, ctrldesc, jsclass) VALUES ('downloadfile', 'this', 'FreeGrid.NorviviaDownloadFile', '下载文件', 'null');

-- 菜单（登录与菜单）：权限位 1 系统管理（授予管理员）；系统管理下为 p.aspx 模板页面，流程下为示例流程 approve
-- （流程模块参数：flowid,检索词,选择类型,编码,状态项,流程类型）
INSERT INTO tbprivbits (bitID, bitValue, bitDesc, ifVisible) VALUES ('SysAdmin', 1, '系统管理', 0);
INSERT INTO tbUserGroupBit (usernum, bitValue, programNum) VALUES (1, 1, 0);
INSERT INTO tbModuleInfo (moduleid, modulename, moduletype, modulearg, modulepriv, pmoduleid, moduleidx) VALUES
    (1, '系统管理', 1, '', '1', NULL, 1),
    (2, '模块', 2, '/p.aspx?f=module', '1', 1, 1),
    (3, '用户', 2, '/p.aspx?f=user', '1', 1, 2),
    (4, '日志类型', 2, '/p.aspx?f=logtype', '1', 1, 3),
    (5, '流程', 1, '', '', NULL, 2),
    (6, '审批', 3, 'approve,,,,,', '', 5, 1),
    (7, '审批列表', 2, '/ListShow.aspx?x=approvelist&flowid=approve', '', 5, 2),
    (8, '模块列表', 2, '/list.aspx', '1', 1, 4),
    (9, '模块表格', 2, '/grid.aspx', '1', 1, 5),
    (10, '用户附件', 2, '/p.aspx?f=userfile&usernum=1', '1', 1, 6);

-- 流程项目页（f.aspx）：示例流程 approve 的业务记录，itemid 即流程项目号；列 title/content 按节点的权限字段编辑
CREATE TABLE tbApprove (
    itemid INTEGER PRIMARY KEY AUTOINCREMENT,
    title VARCHAR(200),
    content TEXT
);

-- 用户控件（树、预检索、标签条、内表、甘特图）：目录注册标签，jsclass 为客户端类（Function 包装，类在控件脚本中，晚于目录定义）；
-- 模板 conn/gridxml/tree|search|tabbar|innertable|gantte.xml，菜单在“系统管理”下
INSERT INTO tbCtrlInfo (ctrltag, ctrldll, ctrlname, ctrldesc, jsclass) VALUES
    ('dtree', 'this', 'NorviviaDynaTree', '树', 'Function("o", "return new NorviviaTree(o)")'),
    ('search', 'this', 'NorviviaSearch', '预检索', 'null'),
    ('tabbar', 'this', 'NorviviaTabBar', '标签条', 'Function("o", "return new NorviviaTabBarCtrl(o)")'),
    ('innertable', 'this', 'NorviviaInnerTable', '内表', 'Function("o", "return new NorviviaInnerTableCtrl(o)")'),
    ('gantte', 'this', 'NorviviaGantteGraph', '甘特图', 'Function("o", "return new NorviviaGantte(o)")');
INSERT INTO tbModuleInfo (moduleid, modulename, moduletype, modulearg, modulepriv, pmoduleid, moduleidx) VALUES
    (15, '部门与用户（树）', 2, '/p.aspx?f=tree', '1', 1, 11),
    (16, '登录记录查询', 2, '/p.aspx?f=search', '1', 1, 12),
    (17, '用户标签条', 2, '/p.aspx?f=tabbar', '1', 1, 13),
    (18, '登录记录（内表）', 2, '/p.aspx?f=innertable&userid=admin', '1', 1, 14),
    (19, '流程历史（甘特图）', 2, '/p.aspx?f=gantte', '1', 1, 15);
