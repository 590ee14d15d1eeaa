/*
 * Declares a contract for progress reporting in which most calls name an integer reason, each with
 * its own features, range, position and heading. A title and a current board name and index are
 * held once, without a reason. A delegate type carries messages as raw signed-byte pointers with
 * type and format codes.
 */
namespace torneTec.PlatformManagement.Loaders
{
  /// <summary>
  /// The GetFeatures, GetRange, GetCurrentPos and GetReasons members hand back values through int
  /// pointers, so callers must pass writable storage. GetTitle and GetHeading fill ref strings,
  /// while GetCurrentRange returns its value.
  /// </summary>
  public interface IDsProgressHelper
  {
    /// <summary>UpdateProgress</summary>
    void UpdateProgress(int lReason, int lProgress);
    /// <summary>StartProgress</summary>
    void StartProgress(int lReason, int lFeatures, int lRange, string title, string heading);
    /// <summary>StopProgress</summary>
    void StopProgress(int lReason);
    /// <summary>GetTitle</summary>
    void GetTitle(ref string title);
    /// <summary>SetTitle</summary>
    void SetTitle(string title);
    /// <summary>GetHeading</summary>
    void GetHeading(int lReason, ref string heading);
    /// <summary>SetHeading</summary>
    void SetHeading(int lReason, string heading);
    /// <summary>GetFeatures</summary>
    unsafe void GetFeatures(int lReason, int* pFeatures);
    /// <summary>GetRange</summary>
    unsafe void GetRange(int lReason, int* pRange);
    /// <summary>GetCurrentPos</summary>
    unsafe void GetCurrentPos(int lReason, int* pPos);
    /// <summary>GetReasons</summary>
    unsafe void GetReasons(int* pReasons);
    /// <summary>Enable</summary>
    void Enable(int lReason, int lFeatures);
    /// <summary>Disable</summary>
    void Disable(int lReason, int lFeatures);
    /// <summary>GetCurrentRange</summary>
    int GetCurrentRange(int lReason);
    /// <summary>SetCurrentRange</summary>
    void SetCurrentRange(int lReason, int lRange);
    /// <summary>GetCurrentBoardName</summary>
    string GetCurrentBoardName();
    /// <summary>SetCurrentBoardName</summary>
    void SetCurrentBoardName(string cstrBoardName);
    /// <summary>GetCurrentBoardIndex</summary>
    uint GetCurrentBoardIndex();
    /// <summary>SetCurrentBoardIndex</summary>
    void SetCurrentBoardIndex(uint uiBoardIndex);
    /// <summary>SetRange</summary>
    void SetRange(int lReason, int lRange);
    /// <summary>SetCurrentPos</summary>
    void SetCurrentPos(int lReason, int lPos);
  }

  /// <summary>
  /// Handlers receive the message as an sbyte pointer, so they need an unsafe context and must
  /// convert it to a string themselves.
  /// </summary>
  public unsafe delegate void MessageDelegate(sbyte* message, int type, int format);

}
