namespace DalraRa;

/// <summary>
/// Input is contravariant, so a template for a base data type can be used where a derived type is
/// expected.
/// </summary>
internal interface ILabelTemplate<in TData>
{
    // 라벨 템플릿의 고유 코드를 제공합니다.
    string TemplateCode { get; }

    // UI 표시용 템플릿 이름을 제공합니다.
    string TemplateName { get; }

    // 데이터를 라벨 출력 결과로 변환합니다.
    LabelPrinterTemplateBuildResult Build(TData data, ITscLabelCommandRuntime runtime);
}
