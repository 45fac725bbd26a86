/*
 * Exposes book endpoints under /books, delegating to BookService and using Mapster to turn
 * BookInput into Book entities. Get and Update answer 404 when no book has the id. Delete returns
 * the service's result count as the response body.
 */
using Mapster;
using Microsoft.AspNetCore.Mvc;
using SyleZo.Core.Data.UnitOfWork;
using SyleZo.Core.Dtos;
using SyleZo.Core.Dtos.Inputs;

namespace SyleZo.Core.Data.Example;

/// <summary>
/// 图书接口
/// </summary>
[ApiController]
[Route("books")]
public class BooksController(BookService books) : ControllerBase
{
    /// <summary>
    /// 新增图书；价格为负数时在插入之后抛出异常，工作单元回滚，记录不会保存
    /// </summary>
    [HttpPost]
    [UnitOfWork]
    public async Task<BookDto?> Create(BookInput input)
    {
        var book = await books.InsertAsync(input.Adapt<Book>());
        if (input.Price < 0)
            throw new ArgumentOutOfRangeException(nameof(input), "价格不能为负数");
        return await books.GetDtoByIdAsync(book.Id);
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<BookDto>> Get(Guid id) =>
        await books.GetDtoByIdAsync(id) is { } book ? book : NotFound();

    [HttpGet]
    public Task<PagedResult<BookDto>> List([FromQuery] BasePageFilter filter) => books.GetPagedDtoAsync(filter);

    [HttpPut("{id:guid}")]
    public async Task<ActionResult<BookDto>> Update(Guid id, BookInput input)
    {
        if (await books.GetByIdAsync(id) is not { } book)
            return NotFound();
        // Adapt with a destination copies the input's fields onto the loaded entity itself, so its
        // Id and any fields BookInput lacks keep their stored values.
        await books.UpdateAsync(input.Adapt(book));
        return (await books.GetDtoByIdAsync(id))!;
    }

    [HttpDelete("{id:guid}")]
    public Task<int> Delete(Guid id) => books.DeleteByIdAsync(id);
}
