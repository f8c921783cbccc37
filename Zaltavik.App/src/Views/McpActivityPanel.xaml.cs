/*
 * Shows a live view of MCP access for the settings page: on/off state, recent clients, focus
 * scope, permissions and the latest requests. Attach registers the callback that fetches access
 * info; until it is called every reload returns at once. Becoming visible starts a two-second
 * timer and forces a reload, and hiding stops it. Each reload fetches access info and checks the
 * request log's write time and length, skipping the redraw when nothing changed. Otherwise it
 * reads up to 500 log entries off the UI thread, filters them to the workspace, and Show rebinds
 * every list.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using Zaltavik.Core.Localization;
using Zaltavik.Core.Settings;

using Wpf.Ui.Controls;

using Color = System.Windows.Media.Color;

namespace Zaltavik.App.Views;

/// <summary>
/// 设置→MCP 的实时看板：把开关状态、客户端、聚焦范围、权限与近期请求一屏摆开。
/// 只读请求日志与权限快照，不写盘。
/// </summary>
public partial class McpActivityPanel : UserControl
{
	// 请求列表最多展示三十条。
	private const int MaxRows = 30;
	// 列出近 24 小时内出现过的客户端，5 分钟内有请求的算活跃。
	private static readonly TimeSpan ClientWindow = TimeSpan.FromHours(24);
	private static readonly TimeSpan ActiveWithin = TimeSpan.FromMinutes(5);

	// 跟着页面可见性刷新——页面在画才有活可刷，反之别空转。
	private readonly DispatcherTimer _timer =
		new() { Interval = TimeSpan.FromSeconds(2) };
	/// <summary>
	/// These match the values used for a missing log file, so a log that never exists still counts
	/// as unchanged.
	/// </summary>
	private DateTime _lastWrite = DateTime.MinValue;
	private long _lastLength = -1;

	public McpActivityPanel()
	{
		InitializeComponent();
		IsVisibleChanged += async (_, _) =>
		{
			if (IsVisible)
			{
				_timer.Start();
				// Forcing means reopening the page always redraws, even when the log and access
				// are the same as last time.
				await ReloadAsync(force: true);
			}
			else
			{
				_timer.Stop();
			}
		};
		_timer.Tick += async (_, _) => await ReloadAsync(force: false);
	}

	/// <summary>登记取权限快照的办法；真正发生在刷新那一刻。</summary>
	public void Attach(Func<Task<McpAccessInfo>> access)
	{
		_access = access;
	}

	private Func<Task<McpAccessInfo>>? _access;
	private bool _loading;
	private McpAccessInfo? _shown;

	// 状态圆点与权限对勾的颜色：按主题语义色，不各画各的。
	private static readonly Brush Green = Frozen(31, 157, 85);
	private static readonly Brush Red = Frozen(229, 72, 77);
	private static readonly Brush Amber = Frozen(201, 138, 0);
	private static readonly Brush Grey = Frozen(143, 143, 143);

	/// <summary>
	/// Freezing makes the brush read-only, so one static instance can be shared by every row and
	/// across threads.
	/// </summary>
	private static Brush Frozen(byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
		brush.Freeze();
		return brush;
	}

	private async Task ReloadAsync(bool force)
	{
		// Ticks come every two seconds, and awaits can take longer; _loading stops a second reload
		// from starting while one is still running.
		if (_access is null || _loading) return;
		_loading = true;
		try
		{
			var access = await _access();
			var info = new FileInfo(App.McpRequestLogPath);
			var write = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
			var length = info.Exists ? info.Length : -1;
			// 日志文件与权限都没变就不重画。
			if (!force && write == _lastWrite && length == _lastLength && access == _shown) return;
			_lastWrite = write;
			_lastLength = length;

			// Reading and filtering run on the thread pool; the await resumes on the dispatcher,
			// so Show touches the controls from the UI thread.
			var entries = await Task.Run(() => McpActivity.ForWorkspace(
				McpRequestLog.Read(App.McpRequestLogPath, 500), access.Workspace));
			Show(access, entries);
		}
		finally
		{
			_loading = false;
		}
	}

	private void Show(McpAccessInfo access, IReadOnlyList<McpRequestEntry> entries)
	{
		// Kept only for the change check in ReloadAsync.
		_shown = access;

		Header.SetPill(
			Loc.T(access.Enabled ? "mcpActivity.on" : "mcpActivity.off"),
			access.Enabled);
		Header.Status = Loc.T(access.Enabled ? "mcpActivity.statusOn" : "mcpActivity.statusOff");

		var clients = McpActivity.Clients(entries, DateTimeOffset.Now,
			ClientWindow, ActiveWithin, 3);
		ClientList.ItemsSource = clients.Select(c => new ClientRow(
			c.Name,
			Loc.T(c.Active ? "mcpActivity.active" : "mcpActivity.idle"),
			c.Active ? Green : Grey)).ToList();
		NoClientsText.Visibility = clients.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

		var focus = access.FocusText;
		// Non-empty focus text switches the icon, text, note and permission wording to their
		// scoped forms.
		FocusIcon.Symbol = focus.Length > 0
			? Wpf.Ui.Controls.SymbolRegular.Lock24
			: Wpf.Ui.Controls.SymbolRegular.Eye24;
		FocusText.Text = focus.Length > 0
			? focus
			: Loc.T("mcpActivity.noFocus");
		FocusNote.Text = focus.Length > 0
			? Loc.T("mcpActivity.focusLocked")
			: string.Empty;
		FocusNote.Visibility = focus.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

		// Reading is always shown as allowed and the vault as denied. The clipboard row appears
		// only when clipboard is enabled, and then always as denied.
		var permissions = new List<PermissionRow>
		{
			Permission(true, Loc.T(focus.Length > 0 ? "mcpActivity.permReadScope" : "mcpActivity.permRead")),
			Permission(access.AllowCreate, Loc.T(focus.Length > 0 ? "mcpActivity.permCreateProject" : "mcpActivity.permCreate")),
			Permission(access.AllowEdit, Loc.F("mcpActivity.permUpdate", access.Tag)),
			Permission(false, Loc.T("mcpActivity.permVault")),
		};
		if (access.ClipboardEnabled)
			permissions.Add(Permission(false, Loc.T("mcpActivity.permClipboard")));
		PermissionList.ItemsSource = permissions;

		// Only the first 30 entries are listed, but the empty message depends on the full count.
		RequestList.ItemsSource = entries.Take(MaxRows).Select(ToRow).ToList();
		EmptyText.Text = entries.Count == 0 ? Loc.T("mcpActivity.empty") : string.Empty;
		EmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private static PermissionRow Permission(bool allowed, string text)
		=> new(allowed ? "✓" : "✕", allowed ? Green : Red, text);

	private static RequestRow ToRow(McpRequestEntry entry)
	{
		var answered = Loc.T("mcpActivity.answered");
		var action = McpActionDescription.Text(entry);
		var result = entry.Success ? answered : entry.Message;
		// The details join the client (if any), short local time, the tool with its arguments (if
		// any), and the outcome. For example, empty client and arguments with success give the
		// time, the tool and the answered text on three lines.
		var lines = (entry.Client.Length > 0 ? entry.Client + "\n" : string.Empty)
			+ $"{entry.Time.LocalDateTime:g}\n"
			+ (entry.Arguments.Length > 0 ? entry.Tool + "\n" + entry.Arguments + "\n" : entry.Tool + "\n")
			+ (entry.Success ? answered : Loc.T("mcpLog.failed") + ": " + entry.Message);
		return new RequestRow(
			TimeText: entry.Time.LocalDateTime.ToString("HH:mm"),
			Tool: action,
			Result: result,
			ResultBrush: entry.Success ? Grey : Amber,
			Details: lines);
	}

	/// <summary>
	/// 一行状态：名字、当前状态、状态点颜色。
	/// </summary>
	private sealed record ClientRow(string Name, string StateText, Brush DotBrush);

	/// <summary>
	/// 一条权限：允许/拒绝标记、标记色、说明文字。
	/// </summary>
	private sealed record PermissionRow(string Mark, Brush MarkBrush, string Text);

	/// <summary>
	/// 日志摘要的一行展示数据（列表展示用，不是磁盘形状）。
	/// </summary>
	private sealed record RequestRow(
		string TimeText, string Tool, string Result, Brush ResultBrush, string Details);
}
