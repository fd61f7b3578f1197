/*
 * Dialog that shows copy results and exports them to a CSV file. Export takes the rows from the
 * view model and tells the user when there are none. Otherwise it asks for a path, suggesting a
 * name built from the target device name and the current time. It then writes translated headers
 * followed by the key, name and result of each row.
 */
using System.Text;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.ParamConfig;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Inverter.UI.View.ParamConfig;

public partial class ParameterCopyResultDialog : Window
{
    public ParameterCopyResultDialog(ParameterCopyResultDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public ParameterCopyResultDialogViewModel ViewModel { get; }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var parameters = ViewModel.GetParameters();
        // With no rows, nothing is written and no file dialog opens; this message is shown without
        // an owner window.
        if (parameters.Count == 0)
        {
            AppMessageBox.ShowInfo(UiLanguageService.Instance.Translate("暂无可导出的拷贝结果。"), UiLanguageService.Instance.Translate("导出CSV"), null);
            return;
        }

        // The suggested name joins the sanitized device name, a CopyResult marker and a
        // yyyyMMdd_HHmmss local timestamp.
        var saveFileDialog = new SaveFileDialog
        {
            Title = UiLanguageService.Instance.Translate("导出拷贝结果"),
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"{SanitizeFileName(ViewModel.TargetDeviceName)}_CopyResult_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        // Cancel yields false or null, and both end the export.
        if (saveFileDialog.ShowDialog(this) != true)
        {
            return;
        }

        // Writes UTF-8 with a byte order mark so spreadsheet tools read the translated headers and
        // names correctly; a write failure is reported to the user.
        try
        {
            File.WriteAllText(saveFileDialog.FileName, BuildCsvContent(parameters), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            AppMessageBox.ShowInfo(ex.Message, UiLanguageService.Instance.Translate("导出CSV"), this);
        }
    }

    private static string BuildCsvContent(IEnumerable<ParameterCopyResultParameterItemViewModel> parameters)
    {
        // Each row is mapped to the same three columns in header order; ParameterCsvHelper turns
        // the cells into the CSV text.
        return ParameterCsvHelper.BuildCsvContent(
            new[]
            {
                UiLanguageService.Instance.Translate("功能码"),
                UiLanguageService.Instance.Translate("名称"),
                UiLanguageService.Instance.Translate("拷贝结果")
            },
            parameters.Select(parameter =>
                (IReadOnlyList<string>)new[]
                {
                    parameter.Key,
                    parameter.Name,
                    parameter.ResultText
                }));
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Replaces each character that is invalid in file names with an underscore, so "Line/1"
        // becomes "Line_1". A result that is empty or whitespace falls back to CopyResult.
        var sanitized = new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "CopyResult" : sanitized;
    }
}
