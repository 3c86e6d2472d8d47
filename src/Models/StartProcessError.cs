/*
 * Why a start failed: None means success, and a path with no file gives FileNotFound.
 */
namespace Agent.Models;

public enum StartProcessError
{
    None,
    FileNotFound,
    Undefined
}
