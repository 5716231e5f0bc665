/*
 * Fills in empty CustomerCaption values in two column-definition tables, using captions held as
 * JSON text in customFieldData. ProcessData works in a fixed order, each step on its own
 * connection: it first reads customFieldData joined to a bill-type mapping and parses each row
 * with regular expressions into fieldsByBillType. It then fills CustomBillDetailColumnsDefines
 * from the "grid" entries and CustomBillColumnsDefines from the "form" entries. Both update steps
 * only read what the first step stored. Any failure is logged with the password masked and raised
 * again to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using ElreRia.UpgradePackage.Helpers;

namespace ElreRia.UpgradePackage
{
    public class RepairData
    {
        /// <summary>
        /// One connection string, used for all three connections ProcessData opens.
        /// </summary>
        string sqlconnstr = string.Empty;

        /// <summary>
        /// 取存储在customFieldData的原描述
        /// </summary>
        readonly string customFieldSql = @"
if not exists(select * from tempdb..sysobjects where id=object_id('tempdb..#temp'))
begin

create table #temp
(
elementid varchar(max),
billtype int
)

insert into #temp values
('b2948cb5_0',184),--  报价单
('a298cb82_0', 305 ),--零售单
('cfbae016_0', 300 ),--销售订单
('9ad635a4_0', 11 ),--销售出库单
('a228ed92_0', 45 ),--销售退货单
('92809677_0', 160 ),--销售换货单
('57adac8e_0', 139 ),--赠送单
('d0e9515a_0', 140 ),--委托代销发货
('10043f11_0', 142 ),--委托代销退货
('6922cd98_0', 141 ),--委托代销结算
('6d2d8d7b_0', 143 ),--委托代销调价

('d06ca2df_0',204  ),--请购单
('b395c8f7_0',185  ),--询价单
('4c8adf83_0',301  ),--采购订单
('418a2c94_0',34  ),--采购入库单
('31387693_0',6  ),--采购退货单
('10f6e5be_0',161  ),--采购换货单
('19640635_0',126  ),--获赠单
('d10361de_0',144  ),--受托代销收货
('fde6f8d_0',  146 ),--受托代销退货
('6921319c_0', 145 ),--受托代销结算
('867e4f27_0', 147 ),--受托代销调价

('33acb4b_0',17   ),--同价调拨
('a9a13fb1_0', 21 ),--变价调拨
('ca992cab_0', 187 ),--分支机构调拨出库
('2be24241_0', 188 ),--分支机构调拨入库
('8476cd62_0',201  ),--其他入库
('a7894dfe_0', 202 ),--其他出库
('af3d91af_0', 203 ),--序列号调整单
('a7f58d48_0', 9 ),--报损
('e77c9f75_0',14  ),--报益
('94e2effc_0',306  ),--库存盘点单 
('fc2dfedc_0',87  ),--借出
('a191824d_0', 71 ),--借进
('1c4acfaf_0', 88 ),--借出还回
('bf61b011_0', 72 ),--借进还出
('247772aa_0',16  ),--生产拆装

('f28cb96b_0',162  ),--销售发票
('bffdbc5d_0', 163 ),--采购发票
('5f3b215b_0',116  ),--应收增加
('5b066a_0', 115   ),--应收减少
('8ae3174a_0', 128 ),--应付增加
('36ae05a0_0', 129 ),--应付减少
('14a9d3d3_0',4  ),--收款单
('f80b7ff5_0', 189 ),--预收款单
('6dbdd196_0', 66 ),--付款单
('bb2489d2_0', 190 ),--预付款单
('8f943706_0', 148 ),--返利核算执行
('b4bffbed_0',150  ),--获利核算执行
('ebd1617d_0',149  ),--价保执行
('4eda04f_0', 151  ),--获得价保执行

('b5df9c2e_0',36  ),--费用单
('fc45a3e_0', 158  ),--现金费用
('665d3f8a_0',77  ),--转款单
('6b76ef3d_0',93  ),--其他收入
('ee5b06d1_0',5  ),--待摊费用发生
('5f3145c7_0',10  ),--待摊费用摊销
('4d98d578_0',206  ),--销售费用分摊单
('52912d4d_0',205  ),--采购费用分摊单
('8b6f1d93_0', 84 ),--固定资产购买
('2d5ed18f_0', 85 ),--固定资产变卖
('8608783_0', 78  ),--固定资产折旧
('aac9913a_0',159  ),--业务凭证
('5e371b7_0', 57  ),--成本调价

('a296b880_0',183  ),--会员积分兑换
('36c3e4b2_0',165  ),--维修接件单
('506fca8b_0',166  ),--维修单
('9e03b013_0',167  ),--维修取件
('7173613c_0',168  ),--整机更换
('386bb26c_0',169  ),--送修单
('be359833_0',170  ),--送修返还单
('6663dba_0',171   ),--报修单
('c854a50e_0',172  ),--上门维修单
('d5069d00_0', 173 ),--维修品调入单
('a09c71a0_0',174  ),--维修品调出单
('65bb2889_0',175  )--维修品调拨单

end


select cc.content,cc.billtype+'_'+configKind,configKind  from (
select content,
case when CHARINDEX('In',a.elementid)>0 then CONVERT(varchar(max),  b.billtype)+'_I' 
when CHARINDEX('Out',a.elementid)>0 then CONVERT(varchar(max),  b.billtype)+'_O'
else  CONVERT(varchar(max),  b.billtype) end   as billtype,
configKind
from customFieldData a 
left join #temp b 
on SUBSTRING(a.elementid,0,CHARINDEX('_',a.elementid)) =SUBSTRING(b.elementid,0,CHARINDEX('_',b.elementid)) 

) cc

";
        /// <summary>
        /// Maps the key from the first query to 50 slots, where slot n-1 holds the raw JSON
        /// fragment of custom field n. It is never cleared, so a second ProcessData call overwrites
        /// matching keys and keeps the rest.
        /// </summary>
        Dictionary<string, string[]> fieldsByBillType = new Dictionary<string, string[]>();

        public RepairData(string sqlconnstr)
        {
            this.sqlconnstr = sqlconnstr;
        }

        /// <summary>
        /// repair CustomBillDetailColumnsDefines CustomerCaption
        /// </summary>
        public bool ProcessData()
        {
            try
            {
                using (SqlConnection con = new SqlConnection(sqlconnstr))
                {
                    DataTable dt = new DataTable();
                    SqlDataAdapter sda = new SqlDataAdapter(customFieldSql, con);
                    sda.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Field numbers run from 1 to 50; a higher number makes the slot
                        // assignment throw, which the outer catch turns into a failure of the
                        // whole run.
                        string[] arr = new string[50];
                        // The grid pattern takes a quoted costom name with up to 10 digits and
                        // everything up to the next '}'; the form pattern takes a
                        // "Name":"costom<n>"," fragment up to the next '}'.
                        string grid = "\\\"costom[\\d]{1,10}[^\\}]*";
                        string form = "\\\"Name\\\":\\\"costom\\d{1,10}\\\",\\\"[^\\}]*";
                        #region 取json
                        if (dr["configKind"].ToString() == "grid")
                        {
                            foreach (var item in Regex.Matches(dr[0].ToString(), grid))
                            {
                                
                                
                                // The text before the ":{ marker, minus its first 7 characters
                                // (the quote and "costom"), is the field number; e.g.
                                // "costom12":{"Caption":"X" gives "12", stored in slot 11. Number
                                // 0 is skipped.
                                int key = int.Parse(item.ToString().Substring(0, item.ToString().IndexOf("\":{")).Substring(7));
                                if(key>0)
                                    arr[key - 1] = item.ToString();
                            }
                        }
                        else
                        {
                            foreach (var item1 in Regex.Matches(dr[0].ToString(), form))
                            {
                                

                                // Skips the 14 characters of "Name":"costom before the number;
                                // e.g. "Name":"costom5","Label":"Size" gives slot 4. A fragment
                                // without the ","Label" marker makes Substring throw.
                                int key1 = int.Parse(item1.ToString().Substring(0, item1.ToString().IndexOf("\",\"Label\"")).Substring(14));
                                if (key1 > 0)
                                    arr[key1 - 1] = item1.ToString();
                            }
                        }
                        #endregion
                        // DBNull keys become an empty string here, so unmatched rows share one
                        // entry; a later row with the same key replaces an earlier one.
                        fieldsByBillType[dr[1].ToString().Trim()] = arr;
                    }
                }
                using (SqlConnection con = new SqlConnection(sqlconnstr))
                {
                    // Only UpdateCommand is set, so Update writes back rows changed in the loop
                    // below and nothing else.
                    SqlDataAdapter sda = new SqlDataAdapter("select * from CustomBillDetailColumnsDefines ", con);
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    SqlCommand cmd = new SqlCommand("update  CustomBillDetailColumnsDefines set CustomerCaption=@CustomerCaption where BillType=@BillType and InOrOut=@InOrOut and CustomerOrder=@CustomerOrder", con);
                    // Each parameter names its source column, so Update fills it from the current
                    // values of every changed row.
                    cmd.Parameters.Add("@CustomerCaption", SqlDbType.NVarChar, 50, "CustomerCaption");
                    cmd.Parameters.Add("@BillType", SqlDbType.Int, 8, "BillType");
                    cmd.Parameters.Add("@InOrOut", SqlDbType.NVarChar, 50, "InOrOut");
                    cmd.Parameters.Add("@CustomerOrder", SqlDbType.NVarChar, 50, "CustomerOrder");
                    sda.UpdateCommand = cmd;
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        string caption=string.Empty;
                        string type=dr["BillType"].ToString();
                        // Builds the same key form as the first query, e.g. BillType 11 with
                        // InOrOut "I" gives "11_I_grid"; rows match only when InOrOut holds that
                        // same suffix.
                        if (dr["InOrOut"] != null && !string.IsNullOrEmpty(dr["InOrOut"].ToString().Trim()))
                        {
                            type=type+"_"+dr["InOrOut"].ToString();
                        }
                        type += "_grid";
                        // CustomerOrder is 1-based; the cast needs a non-null integer, and an
                        // order of 0 or above 50 indexes outside the slots and throws.
                        int key = (int)dr["CustomerOrder"]-1;
                         if (fieldsByBillType.ContainsKey(type)&&fieldsByBillType[type][key]!=null&&fieldsByBillType[type][key].IndexOf("Caption") >=0)
                         {
                             // Skips "Caption" plus the 3 characters ":" and reads up to the next
                             // quote; e.g. {"Caption":"Color","Width" gives Color.
                             caption=fieldsByBillType[type][key].Substring(fieldsByBillType[type][key].IndexOf("Caption") + 10);
                             caption=caption.Substring(0,caption.IndexOf("\""));
                         }
                        
                        // DBNull prints as an empty string, so null captions are filled too; an
                        // existing caption is never replaced. With no match, an empty string is
                        // still written.
                        if (dr["CustomerCaption"] == null || dr["CustomerCaption"] != null && string.IsNullOrEmpty(dr["CustomerCaption"].ToString()))
                            dr["CustomerCaption"] = caption;
                    }
                    sda.Update(ds);
                }

                using (SqlConnection con = new SqlConnection(sqlconnstr))
                {
                    // The header table has no InOrOut, so its key is just BillType plus "_form".
                    SqlDataAdapter sda = new SqlDataAdapter("select * from CustomBillColumnsDefines ", con);
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    SqlCommand cmd = new SqlCommand("update  CustomBillColumnsDefines set CustomerCaption=@CustomerCaption where BillType=@BillType  and CustomerOrder=@CustomerOrder ", con);
                    cmd.Parameters.Add("@CustomerCaption", SqlDbType.NVarChar, 50, "CustomerCaption");
                    cmd.Parameters.Add("@BillType", SqlDbType.Int, 8, "BillType");
                    cmd.Parameters.Add("@CustomerOrder", SqlDbType.Int, 8, "CustomerOrder");
                    sda.UpdateCommand = cmd;
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        string caption = string.Empty;
                        string type = dr["BillType"].ToString();
                        type += "_form";
                        int key = (int)dr["CustomerOrder"]-1;
                        if (fieldsByBillType.ContainsKey(type) && fieldsByBillType[type][key] != null && fieldsByBillType[type][key].IndexOf("Label") >= 0)
                        {
                            // Skips "Label" plus the 3 characters ":" to reach the value, read up
                            // to the next quote.
                            caption = fieldsByBillType[type][key].Substring(fieldsByBillType[type][key].IndexOf("Label") + 8);
                            caption = caption.Substring(0, caption.IndexOf("\""));
                        }
                        if (dr["CustomerCaption"] == null || dr["CustomerCaption"] != null && string.IsNullOrEmpty(dr["CustomerCaption"].ToString()))
                            dr["CustomerCaption"] = caption;
                    }
                    sda.Update(ds);
                }


                return true;
            }
            catch (Exception ex)
            {
                // The log keeps the stack trace; the caller receives a plain Exception carrying
                // only the message.
                Utils.WriteErrorLog("数据库连接:" + HidePassword(sqlconnstr));
                Utils.WriteErrorLog("堆栈日志:" + ex.StackTrace);
                throw new Exception(ex.Message);
            }
      
        }

        /// <summary>
        /// Masks a non-empty password with asterisks; a string that cannot be parsed returns empty,
        /// so this call never throws inside the catch.
        /// </summary>
        private static string HidePassword(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(builder.Password))
                    builder.Password = "******";
                return builder.ConnectionString;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
      
    
}
