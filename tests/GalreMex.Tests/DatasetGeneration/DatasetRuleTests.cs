/*
 * Exercises the rules the data-set pipeline applies: fitted transformers, the race-column layout,
 * derived-feature and imported-feature validation, CSV import row checks, and past-run integrity
 * warnings. Each test builds its inputs in memory or in a temporary file and calls the service
 * directly. The generation test is the exception: it drives DatasetGenerationService with an empty
 * service provider, so its refusal has to come from validation. Error checks match fragments of
 * the services' Japanese messages, so rewording those messages breaks these tests.
 */
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DataExtraction;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.Transformation;
using GalreMex.Services.ModelConfig.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.DatasetGeneration;

/// <summary>The rules the data-set jobs rest on: transformation, feature and import validation, integrity.</summary>
public class DatasetRuleTests
{
    [Fact]
    public void Transformers_scale_numbers_and_encode_categories_as_fitted()
    {
        var factory = new TransformerFactory();
        var standard = factory.Create(TransformationType.Standardization);
        // Null entries are skipped when fitting, so the mean of 2 and 4 is 3. Because 4 maps to
        // 1.0, the spread used is the population standard deviation, sqrt(((2-3)² + (4-3)²) / 2) =
        // 1; a sample deviation would give about 0.707.
        standard.Fit([2.0, 4.0, null], "x");
        Assert.Equal(3.0, standard.GetStats().Mean);
        Assert.Equal([1.0], standard.Transform(4.0));

        var constant = factory.Create(TransformationType.Standardization);
        constant.Fit([5.0, 5.0], "c");
        // A column with zero spread maps to 0 instead of dividing by zero.
        Assert.Equal([0.0], constant.Transform(5.0));

        var oneHot = factory.Create(TransformationType.OneHot);
        oneHot.Fit(["a", "b", "a"], "cat");
        // N-1 encoding: one column for two categories; the base category is all zeros.
        Assert.Single(oneHot.GetOutputColumnNames("cat"));
        // Exactly one of the two fitted categories sets the single column to 1 and the base
        // category leaves it at 0, so the two sums add to 1 whichever category is the base.
        Assert.Equal(1.0, oneHot.Transform("a").Sum() + oneHot.Transform("b").Sum());
        // A category not seen while fitting encodes as all zeros, the same as the base category.
        Assert.All(oneHot.Transform("unseen"), v => Assert.Equal(0.0, v));
        // Transforming with a transformer that was never fitted is refused.
        Assert.Throws<InvalidOperationException>(() => factory.Create(TransformationType.OneHot).Transform("a"));
    }

    [Fact]
    public void Race_columns_expand_each_horse_column_into_eighteen_slots()
    {
        var registry = new GalreMex.Services.ModelConfig.ColumnDefinitionRegistry();
        var horse = registry.GetColumns(DataGranularity.Horse);
        var race = registry.GetColumns(DataGranularity.Race);
        Assert.Equal(ColumnRole.Identifier, horse.Single(c => c.Key == "KettoNum").DefaultRole);
        // Each horse-level column appears once per slot, 18 times, under its BaseColumnName. The
        // race total is therefore the race-only columns plus 18 per horse column definition.
        Assert.Equal(18, race.Count(c => c.BaseColumnName == "Futan"));
        Assert.Equal(race.Count(c => !c.IsExpandedHorseColumn) + 18 * registry.GetHorseColumnDefinitions().Count, race.Count);
    }

    [Fact]
    public void Derived_feature_specs_are_refused_with_their_reasons()
    {
        var known = new HashSet<string> { "Futan", "Umaban" };
        FeatureSpecSet Set(params DerivedFeatureSpec[] specs) => new() { Specs = [.. specs] };
        DerivedFeatureSpec Sub(string id, string left, string right) => new()
        {
            Id = id, Name = id, Operator = DerivedFeatureOperator.Arithmetic,
            Arithmetic = new ArithmeticBlockConfig { LeftColumnKey = left, RightColumnKey = right },
        };
        var validator = new FeatureSpecValidator();

        // Futan and Umaban are the known keys. A spec using only known columns gives no errors, a
        // repeated Id is reported as a duplicate (重複), and an Id equal to a known column is
        // reported as a collision (衝突).
        Assert.Empty(validator.Validate(Set(Sub("d1", "Futan", "Umaban")), known));
        Assert.Contains(validator.Validate(Set(Sub("d1", "Futan", "Umaban"), Sub("d1", "Futan", "Umaban")), known),
            e => e.Contains("重複"));
        Assert.Contains(validator.Validate(Set(Sub("Futan", "Futan", "Umaban")), known), e => e.Contains("衝突"));
        // A column key outside the known set and a Ratio spec with no ratio block are both
        // refused.
        Assert.NotEmpty(validator.Validate(Set(Sub("d1", "Futan", "NoSuchColumn")), known));
        Assert.NotEmpty(validator.Validate(Set(new DerivedFeatureSpec { Id = "d2", Name = "d2", Operator = DerivedFeatureOperator.Ratio }), known));
    }

    [Fact]
    public async Task Generation_refuses_a_derived_feature_over_an_unselected_column_before_reading_the_db()
    {
        // Only Futan is selected for analysis, while the derived feature also reads Kyori, so the
        // spec fails against the selected columns.
        var config = new ModelConfig
        {
            Name = "bad", DataGranularity = DataGranularity.Horse,
            Columns = new ColumnConfig { AnalysisData = ["Futan"] },
            DerivedFeatures = new FeatureSpecSet
            {
                Specs = [new DerivedFeatureSpec
                {
                    Id = "d1", Name = "d1", Operator = DerivedFeatureOperator.Arithmetic,
                    Arithmetic = new ArithmeticBlockConfig { LeftColumnKey = "Futan", RightColumnKey = "Kyori" },
                }],
            },
        };
        // The provider registers nothing, and the error prefix shows the derived-feature
        // validation refused the config.
        var result = await new DatasetGenerationService(new ServiceCollection().BuildServiceProvider())
            .GenerateOaiDataAsync(config, Path.Combine(Path.GetTempPath(), "never.oaidata"));
        Assert.False(result.Success);
        Assert.StartsWith("派生特徴量の検証エラー", result.ErrorMessage);
    }

    [Fact]
    public async Task Csv_imports_report_bad_rows_and_invalid_definitions_are_refused()
    {
        var csv = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(csv, ["KettoNum,v", "2023100063,1.5", "2023100063,2", "123,3", "2023100064,abc", "2023100065,"]);
            var read = await new ImportedFeatureCsvReader().ReadRowsAsync(csv, new CsvImportMapping
            {
                JoinKind = ImportedFeatureJoinKind.Horse, KettoNumColumn = "KettoNum", ValueColumn = "v",
            });
            Assert.False(read.Success);
            Assert.Contains(read.Errors, e => e.StartsWith("3行目") && e.Contains("重複"));
            Assert.Contains(read.Errors, e => e.StartsWith("4行目") && e.Contains("桁の数字ではありません"));
            Assert.Contains(read.Errors, e => e.StartsWith("5行目") && e.Contains("数値として読み取れません"));
            Assert.Equal(3, read.Errors.Count);

            // A file whose only row has an empty value fails with the error that no row has a
            // value.
            File.WriteAllLines(csv, ["KettoNum,v", "2023100063,"]);
            var empty = await new ImportedFeatureCsvReader().ReadRowsAsync(csv, new CsvImportMapping
            {
                JoinKind = ImportedFeatureJoinKind.Horse, KettoNumColumn = "KettoNum", ValueColumn = "v",
            });
            Assert.Contains(empty.Errors, e => e.Contains("値が入力された行がありません"));
        }
        finally { File.Delete(csv); }

        // A blank Name, an Id already in the given set, and an Id equal to a built-in column such
        // as Futan are each refused; the last case needs no known-column set to be passed in.
        var validator = new ImportedFeatureDefinitionValidator();
        Assert.Contains(validator.Validate(new ImportedFeatureDefinition { Id = "imp", Name = " " }), e => e.Contains("名前"));
        Assert.Contains(validator.Validate(new ImportedFeatureDefinition { Id = "imp", Name = "n" }, new HashSet<string> { "imp" }),
            e => e.Contains("既に使われています"));
        Assert.Contains(validator.Validate(new ImportedFeatureDefinition { Id = "Futan", Name = "n" }), e => e.Contains("衝突"));
    }

    [Fact]
    public async Task Past_run_integrity_warns_only_when_runs_are_missing_or_too_many()
    {
        // The checker gets an in-memory SQLite context, while each case below passes its counts in
        // directly.
        using var context = new GalreMex.Data.AIKeibaDbContext(
            new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<GalreMex.Data.AIKeibaDbContext>()
                .UseSqlite("Data Source=:memory:").Options);
        var checker = new DataIntegrityChecker(new GalreMex.Data.AIKeibaReadOnlyData(context));
        // Check asks for 3 runs of one horse and maps a fatal result to null; otherwise it returns
        // the warning reason.
        async Task<IntegrityWarningReason?> Check(int requested, int found, int? registered)
        {
            var r = await checker.ValidatePastRaceIntegrity("2023100063", requested, found, registered);
            return r.IsFatal ? null : r.WarningReason;
        }
        // With no registered runs, finding none is fine, and finding all requested runs is fine
        // even with more registered. Finding 1 while 2 are registered gives MissingPastRaces, and
        // finding 5 when 3 were requested and 4 registered gives CountMismatch. An unknown
        // registered count with nothing found is fatal.
        Assert.Equal(IntegrityWarningReason.None, await Check(3, 0, 0));
        Assert.Equal(IntegrityWarningReason.None, await Check(3, 3, 10));
        Assert.Equal(IntegrityWarningReason.MissingPastRaces, await Check(3, 1, 2));
        Assert.Equal(IntegrityWarningReason.CountMismatch, await Check(3, 5, 4));
        Assert.Null(await Check(3, 0, null));
    }
}
