namespace UserImportTool.Controls.Custom
{
    // The namespace of the tool's custom controls; the controls in this project live in
    // UserImportTool.Controls, so it holds no type yet.
}
