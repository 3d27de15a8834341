using System.Diagnostics;

namespace PrileNia.Resources;

/// <summary>
/// 调试信息工具类
/// </summary>
public static class Dbg
{
    /// <summary>
    /// Conditional("DEBUG") strips these calls, including argument evaluation, from builds without
    /// DEBUG. Because the bodies are empty, debug builds produce no output either.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Init(string? title = null, bool attachToParent = false)
    {
    }

    /// <summary>
    /// 关闭调试控制台
    /// </summary>
    [Conditional("DEBUG")]
    public static void Release()
    {
    }

    /// <summary>
    /// 输出调试信息
    /// </summary>
    [Conditional("DEBUG")]
    public static void Write(string message)
    {
    }

    /// <summary>
    /// 输出调试信息（带换行）
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLine(string message)
    {
    }

    /// <summary>
    /// 输出带分隔符的调试信息
    /// </summary>
    [Conditional("DEBUG")]
    public static void Separator(string title = "")
    {
    }

    /// <summary>
    /// 输出错误信息
    /// </summary>
    [Conditional("DEBUG")]
    public static void Error(string message)
    {
    }

    /// <summary>
    /// 输出警告信息
    /// </summary>
    [Conditional("DEBUG")]
    public static void Warn(string message)
    {
    }

    /// <summary>
    /// 输出按键信息
    /// </summary>
    [Conditional("DEBUG")]
    public static void Key(string message)
    {
    }

    /// <summary>
    /// 输出信息
    /// </summary>
    [Conditional("DEBUG")]
    public static void Info(string message)
    {

    }
}
