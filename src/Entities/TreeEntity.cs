using System;
using System.Collections.Generic;
using SqlSugar;

namespace SyleZo.Core.Data.Entities
{
    /// <summary>
    /// 树形结构实体基类
    /// </summary>
    public abstract class TreeEntity : FullEntity, ITreeEntity<Guid>, IHasChildren<TreeEntity>
    {
        /// <summary>
        /// 父级ID
        /// </summary>
        [SugarColumn(ColumnName = "parent_id", IsNullable = true, ColumnDescription = "父级ID")]
        public Guid? ParentId { get; set; }

        /// <summary>
        /// 层级路径 (如: 1/2/3)
        /// </summary>
        [SugarColumn(ColumnName = "path", Length = 500, IsNullable = true, ColumnDescription = "层级路径")]
        public string? Path { get; set; }

        /// <summary>
        /// 层级深度
        /// </summary>
        [SugarColumn(ColumnName = "level", ColumnDescription = "层级深度")]
        public int Level { get; set; }

        /// <summary>
        /// 排序值
        /// </summary>
        [SugarColumn(ColumnName = "sort", ColumnDescription = "排序值")]
        public int Sort { get; set; }

        /// <summary>
        /// 子级集合 (不映射到数据库)
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<TreeEntity>? Children { get; set; }
    }

    /// <summary>
    /// 树形结构实体类 (Long类型主键 - 雪花ID)
    /// </summary>
    public abstract class TreeEntityLong : FullEntityLong, ITreeEntity<long>, IHasChildren<TreeEntityLong>
    {
        /// <summary>
        /// 父级ID
        /// </summary>
        [SugarColumn(ColumnName = "parent_id", IsNullable = true, ColumnDescription = "父级ID")]
        public long? ParentId { get; set; }

        /// <summary>
        /// 层级路径 (如: 1/2/3)
        /// </summary>
        [SugarColumn(ColumnName = "path", Length = 500, IsNullable = true, ColumnDescription = "层级路径")]
        public string? Path { get; set; }

        /// <summary>
        /// 层级深度
        /// </summary>
        [SugarColumn(ColumnName = "level", ColumnDescription = "层级深度")]
        public int Level { get; set; }

        /// <summary>
        /// 排序值
        /// </summary>
        [SugarColumn(ColumnName = "sort", ColumnDescription = "排序值")]
        public int Sort { get; set; }

        /// <summary>
        /// 子级集合 (不映射到数据库)
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<TreeEntityLong>? Children { get; set; }
    }
}
