/*
 * Declares an internal enum of twelve operator names; nothing else.
 */
namespace Fenbebex;

enum LogicalOperator { AND, OR, NOT, EQ, NQ, CO, SW, EW, LT, GT, LE, GE };
