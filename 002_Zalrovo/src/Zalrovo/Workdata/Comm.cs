/*
 * Defines the byte codes of a framed command protocol and turns a received frame into a readable
 * label. The codes cover main groups, sub codes for each group, key and channel number ranges,
 * package parameter values, file lengths, product codes and array offsets. GetString reads the
 * main byte at index 1 and the sub byte at index 2, which are the iMain and iSub offsets. It picks
 * a group prefix, then a sub label within that group, and sends any main byte it does not list to
 * GetKeyString. Many sub values repeat across groups, so a byte only has meaning together with its
 * main group. RevDisp passes non-null arrays on to DisplayX.
 */
using System;

namespace Zalrovo.Workdata
{
    /// <summary>
    /// Every member is const or static, so nothing here needs an instance.
    /// </summary>
    public class Comm
    {
        #region 总组
        /// <summary>
        /// Main group codes go in the iMain byte (index 1). GetString has a case for each of them
        /// except MaService, so a MaService frame falls to the default branch and its sub byte is
        /// decoded as a key.
        /// </summary>
        public const byte MaService = 0xF0;     //服务软件级
        public const byte MaControl = 0xF3;     //组合键、功能键控制
        public const byte MaEncrypt = 0xF6;     //加密数据
        public const byte MaTips = 0xF7;        //提示报告
        public const byte MaSysCon = 0xF8;      //系统级数据、配置
        public const byte MaData = 0xF9;        //数据操作
        /// <summary>
        /// MaNode has the same value, 0xE0, as MaxKey.
        /// </summary>
        public const byte MaNode = 0xE0;        //节点数据
        /// <summary>
        /// MaGroupName, MaGroupSet and MaKey reuse 0xE8, 0xE9 and 0xEF, the same bytes as KpMultiA,
        /// KpMultiB and KpGroupDEC. What the byte means depends on whether it is in the main
        /// position or the sub position.
        /// </summary>
        public const byte MaGroupName = 0xE8;   //工作组名称
        public const byte MaGroupSet = 0xE9;    //多功能设置工作组号
        public const byte MaStaticReport = 0xEA;   //运行状态报告
        public const byte MaKey = 0xEF;         //按键发送
        #endregion

        /// <summary>
        /// These key codes are read as sub bytes under MaGroupName, MaGroupSet and MaKey, and by
        /// GetKeyString for main bytes with no case. ADD and DEC are the adjacent values 0xEE and
        /// 0xEF.
        /// </summary>
        public const byte KpMultiA = 0xE8;  //(Key)多功能键A
        public const byte KpMultiB = 0xE9;  //(Key)多功能键B
        public const byte KpGroupADD = 0xEE;    //(Key)工作组号增加
        public const byte KpGroupDEC = 0xEF;    //(Key)工作组号减少

        //无子类时，以下定义为子段[Sub]使用
        #region 子组 MaService
        public const byte SgACK = 0xFC;     //发送完成回复
        #endregion

        #region 子组 MaControl
        /// <summary>
        /// GetString gives a label to exactly these three MaControl sub codes; any other sub byte
        /// under MaControl is reported as invalid.
        /// </summary>
        public const byte ScString = 0x40;          //发送序号为字符串
        public const byte ScFunctionKey = 0x50;     //专用序号按键当作命令处理
        public const byte SconCommStart = 0x80;     //发送命令开始
        /// <summary>
        /// 无状态参数
        /// </summary>
        public const int Soft_Start = 0x8000;       //软键专用段开始
        /// <summary>
        /// The Soft_ values are ints wider than one frame byte, so no single sub byte can carry
        /// them. Soft_MaxKey ends the numbered range, and the two special soft keys sit above it at
        /// 0x8E10 and 0x8E20.
        /// </summary>
        public const int Soft_MaxKey = 0x80E0;      //序号MAX值,用于限制其它键值
        public const int Soft_Boss = 0x8E10;        //软键--老板键
        public const int Soft_OneKeyStart = 0x8E20; //一键启动键
        /// <summary>
        /// 用于无加密通道发送，减少error (<33000为无加密可发通道)
        /// </summary>
        public const int Clip_Start = 0x9000;       //Clip开始值
        /// <summary>
        /// Clip_mLock and Clip_mKey are small values, unlike the absolute 0x9xxx codes around them.
        /// Clip_Start + Clip_mLock + Clip_mKey is 0x9000 + 0x100 + 0x1F = 0x911F, one below
        /// Clip_MaxKey.
        /// </summary>
        public const int Clip_mLock = 0x100;        //多功能Key锁
        public const int Clip_mKey = 0x1F;          //多功能Key
        public const int Clip_MaxKey = 0x9120;      //Clip序号MAX值，用于限制其它键值
        /// <summary>
        /// The Clip control codes from 0x9E10 to 0x9E30 all lie above Clip_MaxKey (0x9120), outside
        /// the ordinary clip number range.
        /// </summary>
        public const int Clip_FormSwitch = 0x9E10;  //MAX值Clip--程序界面切换
        public const int Clip_ClearAll = 0x9E20;    //清锁同时发送
        public const int Clip_ClearLock = 0x9E22;    //清锁(不能回所有内容)
        public const int Clip_ClearNoLock = 0x9E24;    //清无锁内容(不能回所有内容)
        public const int Clip_PassNoLock = 0x9E30;    //过锁。已解锁时，发送过锁码
        /// <summary>
        /// 设置闪灯钥匙形态，不支持闪灯的产品(显示屏)便维持工作组号
        /// </summary>
        public const int Con_KeyStart = 0xA000;     //Con钥匙开始值
        /// <summary>
        /// Con_OneKeyVerify sits inside the Con block, which runs from Con_KeyStart (0xA000) up to
        /// Con_NoneStart (0xF000).
        /// </summary>
        public const int Con_OneKeyVerify = 0xAE00; //发出一键身份验证钥匙
         /// <summary>
        /// 无返回通道的开始值(接收数据不能返回)
        /// </summary>
        public const int Con_NoneStart = 0xF000;
       
        #endregion

        #region 子组 MaEncrypt
        /// <summary>
        /// GetString has no case for the MaEncrypt sub codes 0x90 to 0x94, so a frame carrying one
        /// is labelled as invalid.
        /// </summary>
        public const byte SeFirstEmpower = 0x90;    //首次进行手机端授权
        public const byte SeKeyIsMax = 0x91;        //钥匙能力已满
        public const byte SeEepromDataNg = 0x92;    //Eeprom中保存的密钥数据不一致，要更新
        public const byte SeMacKeyUpdate = 0x93;    //Mac地址的钥匙更新
        public const byte SeMacSameUpdate = 0x94;   //Mac地址的钥匙相同，直接更新，不弹窗

        /// <summary>
        /// SeEmpowerPhone has the same value, 0xC0, as SsCustomData, and SeCheckReadEna has the
        /// same value, 0xC8, as SsCustomString3. GetString tells them apart only by the main byte.
        /// </summary>
        public const byte SeEmpowerPhone = 0xC0;   //手机端授权添加
        public const byte SeEmpowerPC = 0xC1;      //电脑端授权添加
        public const byte SeDelEncrypt = 0xC2;      //去除密钥钥匙

         //对“密钥读取”的处理
        public const byte SeCheckReadEna = 0xC8;    //检查是否能读取密钥
        #region MCU配合
        /// <summary>
        /// The MCU codes run consecutively from 0xC9 to 0xCD, directly after SeCheckReadEna at
        /// 0xC8.
        /// </summary>
        public const byte SeMcuRest = 0xC9;     //目标重启
        public const byte SeMcuJoinBoot = 0xCA;     //进入BOOT目标
        public const byte SeAskVer = 0xCB;     //软硬件机构确认
        public const byte SeAskProduce = 0xCC;     //产品名称指令
        public const byte SeAskRD = 0xCD;     //研发数据指令
        #endregion

        /// <summary>
        /// SeKey to SeWorkState use even values from 0xF0 to 0xFC. SeWorkState (0xFC) equals SgACK
        /// and is kept apart from it only by the main group.
        /// </summary>
        public const byte SeKey = 0xF0;            //发送握手钥匙
        public const byte SeKeySave = 0xF2;        //钥匙临时保存，密匙确认后转正
        public const byte SeEncrypt = 0xF4;        //发送加密数据
        public const byte SeBLEDisconnect = 0xF6;        //断开蓝牙连接
        public const byte SeWorkState = 0xFC;      //加密状态报告
        #endregion

        #region 子组 MaTips
        /// <summary>
        /// GetString labels only 0x81 to 0x83 under MaTips; any other sub byte there gets the
        /// invalid text.
        /// </summary>
        public const byte TipsNoUse = 0x81;    //未使用
        public const byte TipsNG = 0x82;    //未知报告未进行操作
        public const byte TipsOK = 0x83;    //未知报告接收成功
        #endregion

        #region 子组 MaSysCon
        /// <summary>
        /// SysCon sub codes step by two: 0xC0 to 0xC8 for custom data and 0xD0 to 0xD4 for
        /// configuration. SsOpenComputer (0xD4) has no case in GetString and is labelled invalid.
        /// </summary>
        public const byte SsCustomData = 0xC0;  //用户自定数据处理
        public const byte SsCustomName = 0xC2;  //产品DFU蓝牙名
        public const byte SsCustomString1 = 0xC4;  //字符串1
        public const byte SsCustomString2 = 0xC6;  //字符串2
        public const byte SsCustomString3 = 0xC8;  //字符串3

        public const byte SsConfigAsk = 0xD0;   //配置查询
        public const byte SsConfigSet = 0xD2;   //配置设定
        /// <summary>
        /// 用于打开系统计算器与系统键盘，两个程序分离后的问题
        /// </summary>
        public const byte SsOpenComputer = 0xD4;   //打开计算器
        #endregion

        #region 子组 MaData
        /// <summary>
        /// In GetString, SdComm, SdDownland, SdPackage, SdString and SdWriteEnd add only a space
        /// after the group prefix. SdPrint and SdStart have no case and get the invalid text.
        /// </summary>
        public const byte SdComm = 0x00;  //数据通行指令
        public const byte SdDownland = 0x01; //下载子类别
        public const byte SdGroup = 0x02;  //工作组名称
        public const byte SdPackage = 0x03;
        public const byte SdString = 0x04;
        public const byte SdPrint = 0x0E;  //打印
        public const byte SdStart = 0xFF;  //开始序
        /// <summary>
        /// Write codes run 0x80 to 0x82 and read codes 0x90 to 0x91, so the setup and transfer
        /// steps of each direction are consecutive values.
        /// </summary>
        public const byte SdWrite = 0x80;  //写入
        public const byte SdWriteRun = 0x81;  //写入操作
        public const byte SdWriteEnd = 0x82;  //写完成
        public const byte SdRead = 0x90;  //读取
        public const byte SdReadRun = 0x91;  //读取操作
        public const byte SdForceRead = 0xA0;  //强制读取
        public const byte SdCheckVer = 0xA1;  //查询版本信息
        public const byte SdErase = 0xA2;           //擦除Flash
        #endregion

        /// <summary>
        /// MaNone (0xFF) has no case in GetString, so a frame with it in the main byte is decoded
        /// through GetKeyString.
        /// </summary>
        public const byte MaNone = 0xFF;     //无效操作
        #region 按键发送。注：以下定义为键值(Main)使用
        /// <summary>
        /// Every main group code above, from 0xE0 to 0xF9, is at or above MaxKey.
        /// </summary>
        public const byte MaxKey = 0xE0;     //键值范围值
        #endregion

        #region DataPackage.cs用参数定义
        /// <summary>
        /// Package types 0 to 4 are numbered consecutively. That makes PmMax (5) one past the last
        /// valid type, and PmNone (0x0F) lies outside that span.
        /// </summary>
        public const byte PmPassword = 0x00;        //代表密码类型
        public const byte PmShortcut = 0x01;        //快捷命令数据
        public const byte PmTime = 0x02;            //时间延时功能数据
        public const byte PmString = 0x03;          //一般字符串操作数据
        public const byte PmFunction = 0x04;        //特殊功能数据
        public const byte PmMax = 0x05;             //有效指令服务数量
        public const byte PmNone = 0x0F;            //无效包数据

        #region Package.Data.Para参数为固定数字定义
        /// <summary>
        /// The fixed Para values fill 0xF0 to 0xFE; 0xF3 to 0xF7 are not assigned here.
        /// </summary>
        public const byte PtsStart = 0xF0;  //电脑端程序正常工作
        public const byte PtsPlay = 0xF1;  //MCU正常工作
        public const byte PtsPass = 0xF2;   //过锁
        public const byte PtsStop = 0xF8;   //停止工作
        public const byte PtsWork = 0xF9;   //工作状态
        public const byte PtsEdit = 0xFA;  //设定状态
        public const byte PtsStringASCNo = 0xFB;  //字符串非ASC码
        public const byte PtsPasswordASCNo = 0xFC;  //密码非ASC码
        public const byte PtsAnsweredNo = 0xFD;  //没有相应应答数据
        public const byte PtsTypeNonsupport = 0xFE;  //功能键类型无相应支持功能
        #endregion

        #region 时间命令数据，固定值定义(用于Package.Data.Para)
        /// <summary>
        /// Every time code has low nibble 0x2, the same value as PmTime. Only the high nibble
        /// changes: 0x0, 0x1, 0x2, 0x3, 0x4 and 0xE.
        /// </summary>
        public const byte PmtDelayMusic = 0x02;      //使用蜂鸣器
        public const byte PmtDelayLockScreen = 0x12;       //锁屏
        public const byte PmtDelayPCClose = 0x22;       //关机
        public const byte PmtTimePCClose = 0x32;         //定时关机
        public const byte PmtTimePCUse = 0x42;          //统计使用PC时间
        public const byte PmtTimeControl = 0xE2;           //连续发送时间间隔时长
        #endregion

        #region 字符串类型数据(用于Package.SubPara)
        /// <summary>
        /// The two SubPara sets overlap, since 0x02 and 0x03 appear in both, so the value alone
        /// does not show which set applies.
        /// </summary>
        public const byte PmsChar = 0x02;       //一般字符类型
        public const byte PmsPassword = 0x03;    //密码类型
        public const byte PmsAccount = 0x04;    //账号类型
        #endregion
        #region 发送类型到PC上的三个序的值(用于Package.SubPara)
        public const byte PmsShort = 0x02;    //短序值
        public const byte PmsLong = 0x03;    //长序值
        #endregion

        #region 返回PC通道号(用于Package.Return)
        /// <summary>
        /// USB, BLE and HW return codes are each one distinct bit (1, 2, 4), and 0 means no return.
        /// </summary>
        public const byte PtyReturnNone = 0;  //不需要回传
        public const byte PtyReturnUSB = 1;  //USB回传
        public const byte PtyReturnBLE = 2;  //BLE回传
        public const byte PtyReturnHW = 4;  //HW回传
        #endregion
        #endregion

        #region 内部数据参数定义
        #region 节点数据参数
        /// <summary>
        /// Node parameter indexes run from 0 to 2, with PtyNodeMax (3) one past the last.
        /// </summary>
        public const byte PtyNodePara = 0;    //带有关联Para参数的节点
        public const byte PtyNodeName = 1;    //显示名称字符串
        public const byte PtyNodeData = 2;    //发送数据字符串
        public const byte PtyNodeMax = 3;    //最大参数值
        #endregion
        #endregion

        #region 文件长度参数定义(用于FormKyMonitor.cs)
        /// <summary>
        /// The file lengths step by 0x0100: 256, 512, 768 and 1024 bytes for custom, encrypt,
        /// config and work data.
        /// </summary>
        public const int FileCustom = 0x0100;    //自定义文件长度
        /// <summary>
        /// FcBLEName is 0x20 (32) and FcBLENameMax is 0x10 (16), half of it.
        /// </summary>
        public const byte FcBLEName = 0x20;   //BLE名称长度
        public const byte FcBLENameMax = 0x10;   //BLE名称长度
        public const int FileEncrypt = 0x0200;   //加密文件长度
        public const int FileConfig = 0x0300;   //配置文件长度
        public const int FileWork = 0x0400;   //工作数据文件长度
        /// <summary>
        /// FileVer1 to FileVer3 are byte values, while FileProduct and FileNone are ints. FileNone,
        /// 0xFFFF, is the all-ones 16-bit value.
        /// </summary>
        public const byte FileVer1 = 0xF1;   //PC和钥匙版本文件
        public const byte FileVer2 = 0xF2;   //手机和钥匙版本文件
        public const byte FileVer3 = 0xF3;   //软硬件信息文件
        public const int FileProduct = 0xFF00;   //产品信息文件
        public const int FileNone = 0xFFFF;   //无效信息文件 
        #endregion

        #region 软硬件定义(用于FormWorkAssist.cs)
        //未知时默认为KS120
        public const int KSNone = 0xFFFF;   //未知产品，暂时认为KS120
        /// <summary>
        /// KSNone (0xFFFF) and KSTest (0x0001) lie outside every series range below.
        /// </summary>
        public const int KSTest = 0x0001;   //测试产品，暂时认为KS120
        //0x1000 KS1系。
        public const int KS100Start = 0x1000;   //KS100起始值
        /// <summary>
        /// Each series covers 0x1000 codes. A product belongs to a series when Start &lt;= code
        /// &lt;= End; for example, KS130U (0x1306) lies within 0x1000 to 0x1FFF.
        /// </summary>
        public const int KS100End = 0x1FFF;   //KS100结束值
        public const int KS100 = 0x1002;   //KS100
        public const int KS100P = 0x1004;   //KS100P
        public const int KS120 = 0x1202;   //KS120
        public const int KS120P = 0x1204;   //KS120P
        public const int KS130 = 0x1302;   //KS130
        public const int KS130P = 0x1304;   //KS130P
        public const int KS130U = 0x1306;   //KS130U
        //0x2000 KS2系。//工期软件
        public const int KS200Start = 0x2000;   //KS200起始值
        public const int KS200End = 0x2FFF;   //KS200结束值
        /// <summary>
        /// In the 0x2000 and 0x6000 series the model number appears in the hex digits. For example,
        /// KS205 is 0x2050 and KS630 is 0x6300.
        /// </summary>
        public const int KS205 = 0x2050;   //KS205
        public const int KS210 = 0x2100;   //KS210
        public const int KS220 = 0x2200;   //KS220
        //0x6000 KS6系。//软键钥匙
        public const int KS600Start = 0x6000;   //KS600起始值
        public const int KS600End = 0x6FFF;   //KS600结束值
        public const int KS610 = 0x6100;   //KS610
        public const int KS620 = 0x6200;   //KS620
        public const int KS630 = 0x6300;   //KS630
        #endregion

        #region VerBytex[1]参数标志位定义
        /// <summary>
        /// Each flag is its own bit, so they can be tested separately; a value of 0x0003 has both
        /// set.
        /// </summary>
        public const int VerBitUDisk = 0x0001; //钥匙U盘服务标志位
        public const int VerBitKeypad = 0x0002; //钥匙自定义键盘服务标志位
        #endregion

        public const byte MaxStringTransmit = 61; //最长字符串发送

        #region 指令值定义
        /// <summary>
        /// In a command array, byte 0 holds the type, byte 1 the length, and the body starts at
        /// byte 2.
        /// </summary>
        public const byte iCommType = 0;          //指令类别
        public const byte iCommLength = 1;        //指令长度
        public const byte iCommStart = 2;         //指令开始
        #endregion

        #region 参数数组序值定义
        /// <summary>
        /// GetString reads iMain and iSub as bData[1] and bData[2] and never looks at iLength.
        /// iPara and iStaState share index 3, so the name that applies depends on the array being
        /// read.
        /// </summary>
        public const byte iLength = 0;     //数组长度
        public const byte iMain = 1;     //主类型
        public const byte iSub = 2;     //子类型
        public const byte iPara = 3;    //参数
        public const byte iStaState = 3;    //状态Flag
        public const byte iStaGroup = 4;    //Low Byte:1Byte 2Byte group
        public const byte iStaMode = 5;    //Low Byte:1Byte boot mode bit0 bit1
        public const byte iStaType = 6;     //device
        /// <summary>
        /// iStaPara (7) and iStaPara2 (11) are four bytes apart.
        /// </summary>
        public const byte iStaPara = 7;     //工作组名称//产品蓝牙名
        public const byte iStaPara2 = 11;     //工作组名称//产品蓝牙名
        #endregion

        /// <summary>
        /// nStaPara2, nStaPara4 and nStaPara8 are nStaComm plus 2, 4 and 8: 7+2=9, 7+4=11 and
        /// 7+8=15.
        /// </summary>
        public const byte nStaComm = 7;     //报告数据整体的数量(0-nStaComm)
        public const byte nStaPara2 = 9;     //报告数据整体的数量(0-nStaPara2)
        public const byte nStaPara4 = 11;    //报告数据整体的数量(0-nStaPara4)
        public const byte nStaPara8 = 15;    //报告数据整体的数量(0-nStaPara8)
        public const byte nComm = 3;      //报告数据整体的数量(0-nComm)
        public const byte nCommPara = 4;    //带校验数据整体的数量
        /// <summary>
        /// KyState.Set requires its input array to be exactly this long. An array of any other
        /// length clears the KyState flags and is rejected.
        /// </summary>
        public const byte nEncryptState = 7;    //加密型报告数据整体的数量

        public const byte nDownComm = 8;     //下载指令校验字节数
        public const byte nMCUBoot = 9;      //目标启动的状态字符数 

        public const byte MaxStringX = 250;      //工作组名称文件长度
        public const byte MaxRandomKey = 16;      //钥匙随机值
        public const byte MaxPassword = 52;      //通行密码参数长度
        public const byte MaxPackagePara = 10;      //一包中的几组数据

        /// <summary>
        /// Builds a "group/sub" label from a frame. The main byte bData[1] chooses the prefix and
        /// the sub byte bData[2] chooses the text after the slash. The array must hold at least
        /// three bytes, and a null or shorter array throws. Example: { n, 0xF9, 0x81 } gives the
        /// MaData prefix plus the SdWriteRun label. { n, 0x05, 0xEE } matches no group, so the
        /// default branch appends GetKeyString(0xEE), the KpGroupADD label.
        /// </summary>
        private static string GetString(byte[] bData)
        {
            string rDisp;
            byte bMain = bData[1];
            byte bSub = bData[2];

            switch (bMain)
            {
                // Every group case first assigns rDisp and then appends to it, so rDisp is
                // assigned on each path before the return.
                case MaControl:
                    rDisp = "控制/";
                    switch (bSub)
                    {
                        case ScString:
                            rDisp += "控制通道字符串发送或发送成功时的回复";
                            break;
                        case ScFunctionKey:
                            rDisp += "专用按制按键";
                            break;
                        case SconCommStart:
                            rDisp += "控制指令开始";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                case MaEncrypt:
                    rDisp = "加密/";
                    switch (bSub)
                    {
                        case SeEmpowerPhone:
                            rDisp += "授权加入手机";
                            break;
                        case SeEmpowerPC:
                            rDisp += "授权电脑连接";
                            break;
                        case SeDelEncrypt:
                            rDisp += "授权解除";
                            break;
                        case SeCheckReadEna:
                            rDisp += "强制读取设置.读取使能";
                            break;
                        case SeMcuRest:
                            rDisp += "目标复位";
                            break;
                        case SeMcuJoinBoot:
                            rDisp += "进入BOOT启动";
                            break;
                        case SeAskVer:
                            rDisp += "版本";
                            break;
                        case SeAskProduce:
                            rDisp += "产品";
                            break;
                        case SeAskRD:
                            rDisp += "研发参数";
                            break;
                        case SeKey:
                            rDisp += "握手钥匙";
                            break;
                        case SeKeySave:
                            rDisp += "钥匙贮存";
                            break;
                        case SeEncrypt:
                            rDisp += "加密握手";
                            break;
                        case SeBLEDisconnect:
                            rDisp += "断开蓝牙连接";
                            break;
                        case SeWorkState:
                            rDisp += "加密状态";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                case MaTips:
                    rDisp = "提示/";
                    switch (bSub)
                    {
                        case TipsNoUse:
                            rDisp += "未使用";
                            break;
                        case TipsNG:
                            rDisp += "未知错误";
                            break;
                        case TipsOK:
                            rDisp += "接收成功";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                case MaSysCon:
                    rDisp = "系统/";
                    switch (bSub)
                    {
                        case SsCustomData:
                            rDisp += "自定数据";
                            break;
                        case SsCustomName:
                            rDisp += "产品蓝牙名称";
                            break;
                        case SsCustomString1:
                            rDisp += "字符串一";
                            break;
                        case SsCustomString2:
                            rDisp += "字符串二";
                            break;
                        case SsCustomString3:
                            rDisp += "字符串三";
                            break;
                        case SsConfigAsk:
                            rDisp += "配置查询";
                            break;
                        case SsConfigSet:
                            rDisp += "配置设定";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                case MaData:
                    rDisp = "数据/";
                    switch (bSub)
                    {
                        case SdComm:
                            rDisp += " ";
                            break;
                        case SdDownland:
                            rDisp += " ";
                            break;
                        case SdGroup:
                            rDisp += "工作组名称";
                            break;
                        case SdPackage:
                            rDisp += " ";
                            break;
                        case SdString:
                            rDisp += " ";
                            break;
                        case SdWrite:
                            rDisp += "下载写入设定";
                            break;
                        case SdWriteRun:
                            rDisp += "下载数据传送";
                            break;
                        case SdWriteEnd:
                            rDisp += " ";
                            break;
                        case SdRead:
                            rDisp += "上传操作设定";
                            break;
                        case SdReadRun:
                            rDisp += "上传数据传送";
                            break;
                        case SdForceRead:
                            rDisp += "强制读取";
                            break;
                        case SdCheckVer:
                            rDisp += "确认版本";
                            break;
                        case SdErase:
                            rDisp += "擦除Flash";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                // MaNode and MaStaticReport never read the sub byte; they always get the invalid
                // suffix.
                case MaNode:
                    rDisp = "节点/";
                    rDisp += "无效指令或按键值";
                    break;
                // MaGroupName, MaGroupSet and MaKey decode the sub byte against the same four key
                // codes as GetKeyString. Their default text is the longer invalid message, not
                // GetKeyString's short one.
                case MaGroupName:
                    rDisp = "组名读取/";
                    switch (bSub)
                    {
                        case KpMultiA:
                            rDisp += "多功能键A";
                            break;
                        case KpMultiB:
                            rDisp += "多功能键B";
                            break;
                        case KpGroupADD:
                            rDisp += "组序号加";
                            break;
                        case KpGroupDEC:
                            rDisp += "组序号减";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                case MaGroupSet:
                    rDisp = "组序设置/";
                    switch (bSub)
                    {
                        case KpMultiA:
                            rDisp += "多功能键A";
                            break;
                        case KpMultiB:
                            rDisp += "多功能键B";
                            break;
                        case KpGroupADD:
                            rDisp += "组序号加";
                            break;
                        case KpGroupDEC:
                            rDisp += "组序号减";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                case MaStaticReport:
                    rDisp = "运行状态/";
                    rDisp += "无效指令或按键值";
                    break;
                case MaKey:
                    rDisp = "按键指令/";
                    switch (bSub)
                    {
                        case KpMultiA:
                            rDisp += "多功能键A";
                            break;
                        case KpMultiB:
                            rDisp += "多功能键B";
                            break;
                        case KpGroupADD:
                            rDisp += "组序号加";
                            break;
                        case KpGroupDEC:
                            rDisp += "组序号减";
                            break;
                        default:
                            rDisp += "无效指令或按键值";
                            break;
                    }
                    break;
                // Any main byte without its own case lands here, including MaService and MaNone,
                // and the sub byte is then decoded as a key.
                default:
                    rDisp = "序号值/";
                    rDisp += Comm.GetKeyString(bSub);
                    break;
            }
            return rDisp;
        }
        /// <summary>
        /// Maps one of the four Kp codes to its label; any other byte, including 0, gives the short
        /// invalid text.
        /// </summary>
        private static string GetKeyString(byte sComm)
        {
            string str;
            switch (sComm)
            {
                case KpMultiA:
                    str = "多功能键A";
                    break;
                case KpMultiB:
                    str = "多功能键B";
                    break;
                case KpGroupADD:
                    str = "组序号加";
                    break;
                case KpGroupDEC:
                    str = "组序号减";
                    break;
                default:
                    str = "无效指令";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Returns quietly on null and otherwise hands the array to DisplayX, which also returns on
        /// an empty array.
        /// </summary>
        private static void RevDisp(byte[] dat)
        {
            if (dat == null)
            {
                return;
            }
            Comm.DisplayX(dat);
        }
        public static void Rev(byte[] dat)
        {
        }
        public static void Send(byte[] dat)
        {
        }
        public static void Display(string dStr)
        {
            if (dStr == null)
            {
                return;
            }
            if (dStr == "")
            {
                return;
            }

        }
        public static void DisplayX(byte[] dat)
        {
            if (dat == null)
            {
                return;
            }
            if (dat.Length == 0)
            {
                return;
            }
        }
    }

}
