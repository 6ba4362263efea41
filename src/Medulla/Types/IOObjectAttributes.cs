using System;

namespace Medulla.Types
{
    /// <summary>
    /// 使用时任何public方法均为工具方法
    /// </summary>
    public class IOObjectUtility : System.Attribute { }
    /// <summary>
    /// 通过/对象名/方法名 调用此对象对应的方法实现http API服务
    /// </summary>
    public class IOObjectWebUtility : Attribute
    {
        /// <summary>
        /// Only WebPage changes how a result is served. Such a method must return byte[], which is
        /// sent as text/html; every other type goes through the generic handler.
        /// </summary>
        public WebType type;
        public enum WebType
        {
            /// <summary>
            /// Listed first, so it is the default value of the type field.
            /// </summary>
            WebPage, //响应类型的查询参数失效
            API,
            Utility,
            DataChunk
        }
    }
    /// <summary>
    /// 设置监视器配置(目前仅对int有效)
    /// </summary>
    public class IOObjectMonitor : Attribute
    {
        /// <summary>
        /// 监视器悬停时显示的文本
        /// </summary>
        public string desc = null;
    }
    /// <summary>
    /// 设置观测器配置(目前仅对int有效)
    /// 没有阈值条件的观测器不能与监视器同时使用,否则另一个会阻止另一个的绘制
    /// </summary>
    public class IOObjectWatch : Attribute
    {
        /// <summary>
        /// 触发条件(&gt;阈值)
        /// </summary>
        public object watchVal = null;
        /// <summary>
        /// 自定义用于检测的js代码,可用变量:io,name,val,watchVal
        /// </summary>
        public string jsWatcher = null;
        /// <summary>
        /// 自定义js报警观测器弹出白框内容模板:可用变量:io,name,desc,val,watchVal
        /// </summary>
        public string jsAlertTemplate = "${io}.${name}(${desc})=${val}";
        /// <summary>
        /// js报警提示颜色模板
        /// </summary>
        public string jsAlertColorTemplate = null;
        /// <summary>
        /// 报警时作为数据集生产者是否暂时停止产生数据
        /// </summary>
        public bool holdIfAlert = false;
    }
    /// <summary>
    /// 为需要多进程拷贝问题的对象提供对象拷贝对象类型
    /// </summary>
    public class IOObjectSerialize : Attribute
    {
        /// <summary>
        /// Type meant to copy this object. The IOObjectSerializer interface declares the matching
        /// serialize method that returns bytes.
        /// </summary>
        public Type Serializer = null;
    }
}
