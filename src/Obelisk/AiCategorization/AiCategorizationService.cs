/*
 * Defines the row shapes for an ML.NET text classifier: training rows pair content with a category
 * label, and prediction rows read the PredictedLabel and Score output columns.
 */
using System;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Microsoft.ML.Transforms;

namespace TorroZo.Services.Obelisk.AiCategorization;

public class EmailCategorizationTrainingData
{
    public string Content { get; set; } = string.Empty;
    public string CategoryType { get; set; } = string.Empty;
}

public class EmailCategorizationPrediction
{
    [ColumnName("PredictedLabel")]
    public string CategoryType { get; set; } = string.Empty;

    [ColumnName("Score")]
    public float[] Score { get; set; } = Array.Empty<float>();
}
