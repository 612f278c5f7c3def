namespace Renlera.Common.User
{
    /// <summary>
    /// Unit type of an enterprise; its two-digit form is the IC type (CommFunc.IcTypeCoporation,
    /// CommFunc.IcTypeCustoms).
    /// </summary>
    public enum UnitType
    {
        Coporation = 0,
        Customs = 3
    }

    /// <summary>
    /// Operator type; the number after "||" in a card type.
    /// </summary>
    public enum OperatorType
    {
        CoporationPerson = 5
    }

    public class BaseCopInfo
    {
        public UnitType UnitType;
        public string InitString = string.Empty;
    }

    public class BghAuthInfo
    {
        public string InitString = string.Empty;
    }

    public class GroupInfo
    {
        public string InitString = string.Empty;
    }

    public class ManualInfo
    {
        public string InitString = string.Empty;
    }

    public class BaseOperatorInfo
    {
        public string InitString = string.Empty;
        public OperatorType OperatorType;
        public BghAuthInfo BghAuthInfo = new BghAuthInfo();
    }

    /// <summary>
    /// 料件保税用户: an enterprise's own operator.
    /// </summary>
    public class OperatorInfo : BaseOperatorInfo
    {
        public BaseCopInfo CopInfo = new BaseCopInfo();
        public GroupInfo GroupInfo = new GroupInfo();
        public ManualInfo[] ManualInfos = new ManualInfo[0];
    }

    /// <summary>
    /// 代理保税操作员: an agency's operator.
    /// </summary>
    public class DepOperatorInfo : BaseOperatorInfo
    {
        public BaseCopInfo DepInfo = new BaseCopInfo();
    }
}
