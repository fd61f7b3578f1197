/*
 * Backs the project entry screen. New, open and open-recent commands are forwarded to the top menu
 * view model, and the recent list is rebuilt from the host's recent project paths. The constructor
 * fills the list once and then hands RefreshRecentProjects to the top menu as a callback. Clearing
 * or deleting changes the host's record store first, then rebuilds this list and asks the top menu
 * to refresh its recent actions, so both stay in step. Each row splits its path into name, folder
 * and a slash-separated display form.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.View.Dialogs;

namespace Inverter.UI.ViewModel.ProjectNavigation
{
    /// <summary>
    /// 项目入口数据源：转发新建/打开工程命令，并维护最近工程列表。
    /// </summary>
    public sealed partial class ProjectNavigationViewModel : BaseViewModel
    {
        private readonly InverterApplicationHost _applicationHost;
        private readonly TopMenuViewModel _topMenu;

        public ObservableCollection<ProjectNavigationRecentItemViewModel> RecentProjects { get; } = new();

        public ProjectNavigationViewModel(InverterApplicationHost applicationHost, TopMenuViewModel topMenu)
        {
            _applicationHost = applicationHost;
            _topMenu = topMenu;
            RefreshRecentProjects();
            // Registered after the first fill, so the list already holds entries before any
            // callback from the top menu.
            _topMenu.SetProjectNavigationRecentProjectsRefresh(RefreshRecentProjects);
        }

        [RelayCommand]
        private async Task NewProjectAsync()
        {
            await _topMenu.NewProjectFromNavigationAsync();
        }

        [RelayCommand]
        private void OpenProject()
        {
            _topMenu.OpenProjectFromNavigation();
        }

        [RelayCommand]
        private async Task OpenRecentProjectAsync(ProjectNavigationRecentItemViewModel item)
        {
            // A null command parameter is ignored instead of being passed on as a path.
            if (item == null)
            {
                return;
            }

            await _topMenu.OpenProjectFromNavigationAsync(item.FilePath);
        }

        [RelayCommand]
        private void ClearRecentProjects()
        {
            // Declining returns before any record or list is touched.
            if (!AppMessageBox.ShowConfirm(T("是否确认清空全部最近工程记录？\n\n清空后不会删除工程文件，只删除最近打开记录。"),
                T("清空记录确认"), Application.Current?.MainWindow))
            {
                return;
            }

            // The store is changed first because the rebuild below reads the updated paths from
            // it.
            _applicationHost.Projects.ClearRecentProjectRecords();
            RefreshRecentProjects();
            _topMenu.RefreshRecentProjectActions();
        }

        [RelayCommand]
        private void DeleteRecentProject(ProjectNavigationRecentItemViewModel item)
        {
            if (item == null)
            {
                return;
            }

            _applicationHost.Projects.RemoveRecentProjectRecord(item.FilePath);
            RefreshRecentProjects();
            _topMenu.RefreshRecentProjectActions();
        }

        public void RefreshRecentProjects()
        {
            // Rebuilt from scratch. Numbering starts at 1 and follows the host's path order, so
            // the first path gets "1.".
            RecentProjects.Clear();
            var index = 1;
            foreach (var filePath in _applicationHost.Projects.RecentProjectFilePaths)
            {
                RecentProjects.Add(new ProjectNavigationRecentItemViewModel(index++, filePath));
            }
        }

        /// <summary>
        /// Passes the source text through the shared UI language service.
        /// </summary>
        private static string T(string text)
        {
            return UiLanguageService.Instance.Translate(text);
        }
    }

    /// <summary>
    /// 最近工程列表行模型：预先拆路径字段，XAML 只做展示和命令绑定。
    /// </summary>
    public sealed class ProjectNavigationRecentItemViewModel
    {
        public ProjectNavigationRecentItemViewModel(int index, string filePath)
        {
            // For example, an index of 3 becomes "3.".
            IndexText = $"{index}.";
            FilePath = filePath;
            // For C:\Work\Motor.proj on Windows, this gives "Motor", DirectoryPath gives "C:\Work"
            // and DisplayPath gives "C:/Work/Motor.proj".
            ProjectName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            // Falls back to an empty string when GetDirectoryName yields null, such as for a root
            // path.
            DirectoryPath = System.IO.Path.GetDirectoryName(filePath) ?? string.Empty;
            DisplayPath = filePath.Replace(System.IO.Path.DirectorySeparatorChar, '/');
        }

        public string IndexText { get; }
        public string FilePath { get; }
        public string ProjectName { get; }
        public string DirectoryPath { get; }
        public string DisplayPath { get; }
    }
}
