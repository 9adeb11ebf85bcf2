using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using AOT;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Clamps manual window resizes to a minimum CLIENT size (in logical px at 100% DPI) and enforces a minimum aspect ratio
/// (auto-widen). Applies only when the user finishes a manual resize (EXITSIZEMOVE). Handles HiDPI by scaling those logical minimums per-window via GetDpiForWindow.
/// </summary>
/// <remarks>
/// - This version does NOT clamp fullscreen/maximized/restored transitions; the OS can change DPI (and thus the effective min window size) when switching display modes. Clamping on such transitions can shrink the window. Users who maximize/restore should re-hit the aspect/min after exiting size-move.
/// </remarks>
public class WindowClamp_OnResizeRelease : MonoBehaviour
{
	/// <summary>
	/// Copied into s_Verbose in Awake and OnEnable, because the static WndProc callbacks cannot
	/// reach instance fields.
	/// </summary>
	[Header("Logging")]
	[SerializeField]
	private bool _verboseLogs;

	const int GWL_WNDPROC = -4;
	const int GWL_STYLE = -16;
	const int GWL_EXSTYLE = -20;

	const uint WM_ENTERSIZEMOVE = 0x0231;
	const uint WM_EXITSIZEMOVE = 0x0232;
	const uint WM_SIZING = 0x0214;
	const uint WM_SIZE = 0x0005;
	const uint WM_CLOSE = 0x0010;
	const uint WM_DESTROY = 0x0002;
	const uint WM_NCDESTROY = 0x0082;

	const int LOGPIXELSX = 88;
	const uint SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
		SWP_NOACTIVATE = 0x0010, SWP_NOSIZE = 0x0001, SWP_ASYNCWINDOWPOS = 0x4000;

	const uint MONITOR_DEFAULTTONEAREST = 2;
	/// <summary>
	/// Held in a static field so the delegate behind the native function pointer stays reachable
	/// for as long as the hook is installed; Unhook clears it only after the old WndProc is
	/// restored.
	/// </summary>
	static WndProcDelegate s_NewWndProc;
	/// <summary>
	/// Shared by EnumWindowsFilter, which writes the found handle here, and by the hook, which
	/// reads it, so only one window per process can be clamped at a time.
	/// </summary>
	static nint s_Hwnd = IntPtr.Zero, s_OldWndProc = IntPtr.Zero;
	static EnumWindowsProc s_EnumProc;
	static uint s_TargetPid;

	/// <summary>
	/// Logical minimums at 96 DPI; ClampOnce scales them with the window's DPI, so 800 at 144 DPI
	/// becomes 1200 px.
	/// </summary>
	static int s_MinClientW96;
	static int s_MinClientH96;
	static bool s_UseMinAspect;
	static float s_MinAspect;
	static bool s_Verbose;
	static bool s_ShuttingDown, s_IsResizing;

	[SerializeField, Header("Minimum CLIENT size (logical px at 100% DPI)")]
	private int _minClientWidth = 800;

	[SerializeField]
	private int _minClientHeight = 600;

	[SerializeField, Header("Minimum aspect ratio (width:height). We widen only.")]
	private bool _enforceMinAspect = true;

	[SerializeField]
	private int _minAspectNumerator = 4;

	[SerializeField]
	private int _minAspectDenominator = 3;

	// --------------------------- Lifecycle ---------------------------

	void Awake()
	{
		// cache relative values
		s_MinClientW96 = _minClientWidth;
		s_MinClientH96 = _minClientHeight;
		s_UseMinAspect = _enforceMinAspect;

		// cache min aspect
		s_MinAspect = _minAspectDenominator > 0
			? (float)_minAspectNumerator / _minAspectDenominator
			: 0f;

		// cache logging level
		s_Verbose = _verboseLogs;

		// EnumWindows visits every top-level window on the desktop, so the filter keeps only
		// windows owned by this process.
		s_TargetPid = (uint)Process.GetCurrentProcess().Id;
		// Cached in a static field so the callback delegate is not collected while EnumWindows is
		// still calling it.
		s_EnumProc = EnumWindowsFilter;

		StartCoroutine(HookWhenReady());
	}

	void OnEnable() => s_Verbose = _verboseLogs;

	void OnDisable()
	{
		// Silences logging before unhooking, in case a message arrives during the swap.
		s_Verbose = false; // in case something hooked late
		Unhook();
	}

	void OnDestroy() => Unhook();

	void OnApplicationQuit()
	{
		s_ShuttingDown = true;
		Unhook();
	}

	IEnumerator HookWhenReady()
	{
		// Give Unity a moment to create its window
		for (int i = 0; i < 300; i++) // ~5s worst case @60fps
		{
			// Unity may not have created its window on the first frames, so the search is retried
			// once per frame.
			s_Hwnd = FindUnityWindowForCurrentProcess();
			if (s_Hwnd != IntPtr.Zero)
				break;
			yield return null;
		}

		if (s_Hwnd == IntPtr.Zero)
		{
			if (s_Verbose) Debug.LogError("WindowClamp: could not find Unity window handle.");
			yield break;
		}

		// Assigned to the static field before the pointer is taken, so the delegate is kept alive
		// by that field.
		s_NewWndProc = CustomWndProc;
		s_OldWndProc = SetWindowLongPtr(s_Hwnd, GWL_WNDPROC,
			Marshal.GetFunctionPointerForDelegate(s_NewWndProc));

		if (s_Verbose) Debug.Log("WindowClamp: WndProc hook installed. hWnd=" + s_Hwnd);

		// Optional safety after fullscreen toggles etc.
		EnsureOnScreen(s_Hwnd);
	}

	static void Unhook()
	{
		// Restores only when a hook was installed, so the repeated calls from OnDisable, OnDestroy
		// and OnApplicationQuit are harmless.
		if (s_Hwnd != IntPtr.Zero && s_OldWndProc != IntPtr.Zero)
		{
			SetWindowLongPtr(s_Hwnd, GWL_WNDPROC, s_OldWndProc);
			s_OldWndProc = IntPtr.Zero;
			s_NewWndProc = null;
			s_Hwnd = IntPtr.Zero;
		}
	}

	// ------------------- Window discovery & lifecycle -----------------

	static nint FindUnityWindowForCurrentProcess()
	{
		// Cleared first so a miss returns zero rather than a handle left over from an earlier
		// search.
		s_Hwnd = IntPtr.Zero;
		EnumWindows(s_EnumProc, IntPtr.Zero);
		return s_Hwnd;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

	[MonoPInvokeCallback(typeof(EnumWindowsProc))]
	static bool EnumWindowsFilter(IntPtr hWnd, IntPtr lParam)
	{
		GetWindowThreadProcessId(hWnd, out uint pid);
		// Returning true continues the enumeration; false ends it once the Unity window is found.
		if (pid != s_TargetPid) return true;

		var sb = new StringBuilder(256);
		GetClassNameA(hWnd, sb, sb.Capacity);
		if (sb.ToString() == "UnityWndClass")
		{
			s_Hwnd = hWnd;
			return false;
		}

		return true;
	}

	[MonoPInvokeCallback(typeof(WndProcDelegate))]
	static nint CustomWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
	{
		try
		{
			// After destroy or quit every message is passed straight to the previous WndProc, so
			// nothing is clamped while the window is torn down.
			if (s_ShuttingDown)
				return CallWindowProc(s_OldWndProc, hWnd, msg, wParam, lParam);

			if (msg == WM_ENTERSIZEMOVE)
			{
				// no early resize flag needed since we're now applying right on EXITSIZEMOVE
				s_IsResizing = false;
			}
			else if (msg == WM_SIZING || msg == WM_SIZE)
			{
				// A resize actually happened during this size-move, so EXITSIZEMOVE must clamp. A
				// plain move never sets this flag and is not clamped.
				s_IsResizing = true;
			}
			else if (msg == WM_EXITSIZEMOVE)
			{
				if (s_IsResizing)
				{
					ClampOnce(hWnd); // one SetWindowPos here
					EnsureOnScreen(hWnd); // single SetWindowPos only if off-screen
					s_IsResizing = false;
				}
			}
			else if (msg == WM_DESTROY || msg == WM_NCDESTROY)
			{
				// Only a window that is really going away makes the hook a pass-through; a close
				// that the application cancels leaves clamping on. The flag is never cleared.
				s_ShuttingDown = true;
			}
		}
		catch
		{
			/* keep window alive on any GC/transition hiccup */
		}

		// Every message, including the handled ones, still reaches the original WndProc, so Unity
		// keeps its own handling.
		return CallWindowProc(s_OldWndProc, hWnd, msg, wParam, lParam);
	}

	// ------------------------- Core logic -----------------------------

	static void ClampOnce(nint hWnd)
	{
		try
		{
			if (!GetClientRect(hWnd, out var r)) return;

			int clientW = r.right - r.left;
			int clientH = r.bottom - r.top;
			// Keeps the aspect division away from a zero height, for example when the window is
			// minimized.
			if (clientH <= 0) clientH = 1;

			int dpi = GetWindowDpi(hWnd);
			int minClientW = MulDiv(s_MinClientW96, dpi, 96);
			int minClientH = MulDiv(s_MinClientH96, dpi, 96);

			int desiredClientW = clientW;
			int desiredClientH = clientH;

			// always enforce min dims
			if (desiredClientW < minClientW) desiredClientW = minClientW;
			if (desiredClientH < minClientH) desiredClientH = minClientH;

			// enforce min aspect if requested (widen only)
			if (s_UseMinAspect && s_MinAspect > 0f)
			{
				float currentAspect = (float)desiredClientW / desiredClientH;
				if (currentAspect < s_MinAspect)
				{
					// Rounds up so the result never falls short of the ratio: 4/3 at a height of
					// 601 gives 801.34, so the width becomes 802.
					int wideW = Mathf.CeilToInt(s_MinAspect * desiredClientH);
					if (wideW > desiredClientW) desiredClientW = wideW;
				}
			}

			// nothing changed? skip
			if (desiredClientW <= clientW && desiredClientH <= clientH)
				return;

			int style = GetWindowLong(hWnd, GWL_STYLE);
			int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);

			var rect = new RECT { left = 0, top = 0, right = desiredClientW, bottom = desiredClientH };
			// SetWindowPos takes the outer size, so the desired client size is grown by the border
			// and caption for this style.
			AdjustWindowRectEx(ref rect, style, false, exStyle);

			int outerW = rect.right - rect.left;
			int outerH = rect.bottom - rect.top;

			// single final SetWindowPos (not ASYNC)
			SetWindowPos(
				hWnd, IntPtr.Zero, 0, 0, outerW, outerH,
				SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE
			);
		}
		catch (Exception ex)
		{
			if (s_Verbose) Debug.LogWarning("WindowClamp: Error during resize, setting to minimum size. Error: " + ex.Message);
			// On any error, set to minimum size
			SetToMinimumSize(hWnd);
		}
	}

	static void SetToMinimumSize(nint hWnd)
	{
		try
		{
			int dpi = GetWindowDpi(hWnd);
			int minClientW = MulDiv(s_MinClientW96, dpi, 96);
			int minClientH = MulDiv(s_MinClientH96, dpi, 96);

			int style = GetWindowLong(hWnd, GWL_STYLE);
			int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);

			var rect = new RECT { left = 0, top = 0, right = minClientW, bottom = minClientH };
			AdjustWindowRectEx(ref rect, style, false, exStyle);

			int outerW = rect.right - rect.left;
			int outerH = rect.bottom - rect.top;

			SetWindowPos(
				hWnd, IntPtr.Zero, 0, 0, outerW, outerH,
				SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE
			);

			if (s_Verbose) Debug.Log($"WindowClamp: Window set to minimum size: {s_MinClientW96}x{s_MinClientH96} (DPI: {dpi})");
		}
		catch
		{
			/* keep window alive */
		}
	}

	// ----------------------- Helpers & DllImports ---------------------

	static int GetWindowDpi(nint hwnd)
	{
		var dc = GetDC(hwnd);
		// Falls back to 96, the 100% scale, when no DC is available, and also below when the
		// capability reads 0.
		if (dc == IntPtr.Zero) return 96;
		int dpi = GetDeviceCaps(dc, LOGPIXELSX);
		ReleaseDC(hwnd, dc);
		return dpi > 0 ? dpi : 96;
	}

	// integer-safe a*b/c for positive ints
	static int MulDiv(int a, int b, int c) => (int)(((long)a * b) / c);

	static bool GetNearestWorkArea(nint hWnd, out RECT wa)
	{
		var hMon = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
		if (hMon == IntPtr.Zero)
		{
			wa = default;
			return false;
		}

		var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
		if (!GetMonitorInfo(hMon, ref mi))
		{
			wa = default;
			return false;
		}

		wa = mi.rcWork;
		return true;
	}

	static int RectWidth(in RECT r) => r.right - r.left;
	static int RectHeight(in RECT r) => r.bottom - r.top;

	static void EnsureOnScreen(nint hWnd)
	{
		if (!GetWindowRect(hWnd, out var r)) return;
		if (!GetNearestWorkArea(hWnd, out var wa)) return;

		int w = RectWidth(r);
		int h = RectHeight(r);

		int newLeft = r.left;
		int newTop = r.top;
		bool needMove = false;

		// Horizontal
		if (newLeft + w < wa.left + 50)
		{
			newLeft = wa.left;
			needMove = true;
		}
		else if (newLeft > wa.right - 50)
		{
			// Right-aligns the window, but never past the left edge when it is wider than the work
			// area.
			newLeft = Math.Max(wa.left, wa.right - w);
			needMove = true;
		}

		// Vertical
		if (newTop + h < wa.top + 50)
		{
			newTop = wa.top;
			needMove = true;
		}
		else if (newTop > wa.bottom - 50)
		{
			newTop = Math.Max(wa.top, wa.bottom - h);
			needMove = true;
		}

		if (needMove)
		{
			if (s_Verbose) Debug.Log($"WindowClamp: Adjusting window position to stay on screen: ({r.left},{r.top}) -> ({newLeft},{newTop})");
			// Run ASYNC here – we're already leaving size-move; we don't give a new size.
			SetWindowPos(
				hWnd, IntPtr.Zero, newLeft, newTop, 0, 0,
				SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS
			);
		}
	}

	static void ResetToSafeRect(nint hWnd, int clientW96 = 1280, int clientH96 = 720)
	{
		// Scale the logical size to the current DPI, then grow to OUTER size.
		int dpiNow = Math.Max(96, GetWindowDpi(hWnd));
		int clientW = MulDiv(clientW96, dpiNow, 96);
		int clientH = MulDiv(clientH96, dpiNow, 96);

		int style = GetWindowLong(hWnd, GWL_STYLE);
		int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);

		var rc = new RECT { left = 0, top = 0, right = clientW, bottom = clientH };
		AdjustWindowRectEx(ref rc, style, false, exStyle);
		int outerW = rc.right - rc.left;
		int outerH = rc.bottom - rc.top;

		if (!GetNearestWorkArea(hWnd, out var wa)) return;

		// Centres the window; if it is larger than the work area the offset is negative and the
		// window overhangs equally on both sides.
		int x = wa.left + (RectWidth(wa) - outerW) / 2;
		int y = wa.top + (RectHeight(wa) - outerH) / 2;

		SetWindowPos(hWnd, IntPtr.Zero, x, y, outerW, outerH,
			SWP_NOZORDER | SWP_NOACTIVATE);
	}

	static nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong)
	{
		// 32-bit user32 exports only SetWindowLong, so the entry point is chosen by pointer size
		// at run time.
		return IntPtr.Size == 8
			? SetWindowLongPtr64(hWnd, nIndex, dwNewLong)
			: SetWindowLong32(hWnd, nIndex, dwNewLong);
	}

	// ----------------------- P/Invoke & structs -----------------------

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	struct MONITORINFO
	{
		/// <summary>
		/// GetMonitorInfo requires this set to the struct size before the call, which
		/// GetNearestWorkArea does.
		/// </summary>
		public int cbSize;
		public RECT rcMonitor;
		public RECT rcWork;
		public uint dwFlags;
	}

	struct RECT
	{
		public int left, top, right, bottom;
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

	[DllImport("user32.dll")]
	static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

	[DllImport("user32.dll")]
	static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

	[DllImport("user32.dll", CharSet = CharSet.Auto)]
	static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

	[DllImport("user32.dll")]
	static extern bool GetClientRect(nint hWnd, out RECT lpRect);

	[DllImport("user32.dll")]
	static extern int GetWindowLong(nint hWnd, int nIndex);

	[DllImport("user32.dll")]
	static extern bool AdjustWindowRectEx(ref RECT lpRect, int dwStyle, bool bMenu, int dwExStyle);

	[DllImport("user32.dll")]
	static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

	[DllImport("user32.dll")]
	static extern nint GetDC(nint hWnd);

	[DllImport("user32.dll")]
	static extern int ReleaseDC(nint hWnd, nint hDC);

	[DllImport("gdi32.dll")]
	static extern int GetDeviceCaps(nint hdc, int nIndex);

	[DllImport("user32.dll")]
	static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

	[DllImport("user32.dll")]
	static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

	[DllImport("user32.dll", CharSet = CharSet.Ansi)]
	static extern int GetClassNameA(nint hWnd, StringBuilder lpClassName, int nMaxCount);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
	static extern nint SetWindowLong32(nint hWnd, int nIndex, nint dwNewLong);

	[DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
	static extern nint CallWindowProc(nint prev, nint hWnd, uint msg, nint wParam, nint lParam);
}
